/*
 * Fetches measurement data from the instrument on a background loop, either through a remote
 * service or by direct transfer from the device. The worker loop takes queued tasks one at a time.
 * On the ICS route it first reuses earlier limited-download results that match or overlap the
 * request, and otherwise starts a new limited download. It then polls a status field that
 * ICSDownloadStatusChanged updates, and imports the resulting archive. Without ICS, tasks are
 * dispatched by type name to time-history or audio downloads. Audio is read from RECORD files or
 * transferred files, sorted into voice tags and snippets, and turned into measurements by
 * ProcessAudioFiles, with completion raised through InvokeDownloadCompleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.API;
using System.IO;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Ics.Data;
using SolvoZo.Ics.Hubs;
using System.Reflection;
using SolvoZo.SMS.Error;
using SolvoZo.Betta.Data.ImportExport;

namespace SolvoZo.Betta.Instrument
{
	internal partial class TALNERIA : SLM, IInstrument
	{
        #region Static members
        /// <summary>
        /// Groups file paths whose names carry "(sequence sub)", such as "REC (12 3)", which gives
        /// sequence 12 and sub number 3. It returns one path list per sequence, and sequenceNums
        /// holds the matching sequence number at the same index. With doNotSkip false, a sequence
        /// is kept only if its sub numbers run exactly 0..n-1. With doNotSkip true, every sequence
        /// is kept, sorted by sub number.
        /// </summary>
        protected static List<List<string>> FindSequences(string[] files, out List<int> sequenceNums, bool doNotSkip = false)
        {
            // Outer key is the sequence number; the inner dictionary maps sub number to file path.
            Dictionary<int, Dictionary<int, string>> foundSequences = new Dictionary<int, Dictionary<int, string>>();
            foreach (var file in files)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                // Parsing looks for the first '(' and then the first space after it, and then the
                // first ')' after that space. For "x(5 2)" the indexes are 1, 3 and 5, so "5" and
                // "2" are parsed.
                int beginParanIndex = fileName.IndexOf('(');
                if (beginParanIndex != -1)
                {
                    int spaceIndex = fileName.IndexOf(' ', beginParanIndex);
                    if (spaceIndex != -1)
                    {
                        int endParanIndex = fileName.IndexOf(')', spaceIndex);
                        if (endParanIndex != -1)
                        {
                            int sequenceNum;
                            int subNum;
                            // A non-numeric or empty part, as in "( )", makes int.Parse throw
                            // FormatException, and the file is ignored.
                            try
                            {
                                sequenceNum = int.Parse(fileName.Substring(beginParanIndex + 1, spaceIndex - (beginParanIndex + 1)));
                                subNum = int.Parse(fileName.Substring(spaceIndex + 1, endParanIndex - (spaceIndex + 1)));
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                            if (foundSequences.ContainsKey(sequenceNum))
                            {
                                var fileList = foundSequences[sequenceNum];
                                // A duplicate sub number keeps the first file seen and drops later
                                // ones.
                                if (!fileList.ContainsKey(subNum))
                                {
                                    fileList.Add(subNum, file);
                                }
                            }
                            else
                            {
                                var temp = new Dictionary<int, string>();
                                temp.Add(subNum, file);
                                foundSequences.Add(sequenceNum, temp);
                            }
                        }
                    }
                }
            }
            // Two parallel lists are built so that position k in the result and in sequenceNums
            // describe the same sequence.
            var foundSequenceList = new List<List<string>>(foundSequences.Count);
            var foundSequenceListKeys = new List<int>(foundSequences.Count);
            foreach (var sequence in foundSequences)
            {
                var tempSequence = new List<string>(sequence.Value.Count);
                bool skipSequence = false;
                if (doNotSkip == false)
                {
                    // Every index 0..Count-1 must exist. Since the keys are distinct, this means
                    // the subs are exactly contiguous from zero. For subs {0,1,3}, Count is 3 and
                    // index 2 is missing, so the sequence is logged and left out.
                    for (int i = 0; i < sequence.Value.Count; i++)
                    {
                        if (sequence.Value.ContainsKey(i))
                        {
                            tempSequence.Add(sequence.Value[i]);
                        }
                        else
                        {
                            skipSequence = true;
                            Logger.Information(LOGGER_CATEGORY_INFO, "Find Sequences", "Cannot find sub number " + i + " in sequence " + sequence.Key + ", skipping sequence.");
                            break;
                        }
                    }
                    if (skipSequence) 
                    {
                        continue;
                    }
                }
                else
                {
                    // Without strict checking, files are taken sorted by sub number. Callers then
                    // index them by position, so gaps in the sub numbers just shift later files down.
                    foreach (var subFile in sequence.Value.OrderBy(x => x.Key))
                    {
                        tempSequence.Add(subFile.Value);
                    }
                }
                foundSequenceList.Add(tempSequence);
                foundSequenceListKeys.Add(sequence.Key);
            }
            // The out list is assigned only after the loop, so dropped sequences appear in neither
            // list.
            sequenceNums = foundSequenceListKeys;
            return foundSequenceList;
        }
        #endregion Static members

        #region Download Thread

        /// <summary>
        /// Runs while downloadProcessing stays true, taking one queued task per pass and sleeping a
        /// second between passes. Each task is followed by a completion event unless a cancel
        /// returns early or the task type is not recognised.
        /// </summary>
        private void DownloadThread()
        {
            while (downloadProcessing)
            {
                if (downloadTasks.Count > 0)
                {
                    DownloadTask task = downloadTasks.Dequeue();

                    // The ICS route asks the service for data instead of talking to the device
                    // directly.
                    if (IsUsingIcs)
                    {

                        try
                        {
                            this.InvokeDownloadProgress(task.type, DownloadStatus.Querying);
                            // The request names this instrument, a single data type, the
                            // measurement IDs and, optionally, sub IDs taken from the task.
                            LimitedDownloadJob job = new LimitedDownloadJob()
                            {
                                SerialNumber = this.SerialNumber,
                                ModelNumber = this.ModelNumber,
                                Types = new string[] { task.type },
                                IdList = task.measurements,
                                SubIdList = task.subNumbers
                            };

                            // Considers only earlier results that came from limited jobs, oldest
                            // first.
                            var ordered = recentDownloads
                                        .Where(x => x.LimitedJob != null)
                                        .OrderBy(x => x.Time);

                            // LastOrDefault on the time-ordered list picks the most recent
                            // identical job. Its stored results are imported and reported without
                            // starting a new download.
                            var same = ordered.Where(x => x.LimitedJob.CompareDownload(job)).LastOrDefault();
                            if (same != null)
                            {
                                // Blocking on .Result wraps service failures in
                                // AggregateException, which the catch blocks below turn into a
                                // failed completion.
                                IList<Measurement> measurements = DownloadAndExtractMtp(icsCommand.GetDownloadResults(same.LimitedJob).Result);
                                InvokeDownloadCompleted(task.type, true, measurements);
                                continue;
                            }
                            List<Measurement> downloadedMeasurements = new List<Measurement>();

                            // Partial reuse applies only when no sub numbers were asked for. Each
                            // earlier job of the same type that shares IDs is imported. IDs that
                            // yield measurements are taken out of job.IdList, so the new download
                            // asks only for the rest. For example, a request for {1,2,3} with an
                            // earlier job {2,3,4} holding data only for 2 becomes {1,3}.
                            foreach (DownloadJobResult job_result in ordered)
                            {
                                if (job_result.LimitedJob.Types.Contains(task.type))
                                {
                                    if (task.subNumbers == null || task.subNumbers.Length == 0)
                                    {
                                        if (job_result.LimitedJob.IdList.Intersect(job.IdList).Any())
                                        {
                                            IList<Measurement> measurements = DownloadAndExtractMtp(icsCommand.GetDownloadResults(job_result.LimitedJob).Result);
                                            foreach (var id in job_result.LimitedJob.IdList.Intersect(job.IdList).ToList())
                                            {
                                                var matching = measurements.Where(x => x.MeasurementID == id);
                                                if (matching.Any())
                                                {
                                                    downloadedMeasurements.AddRange(matching);
                                                    job.IdList = job.IdList.Where(x => x != id).ToList();
                                                }
                                            }
                                            // Stops scanning older jobs once every requested ID is
                                            // covered.
                                            if (job.IdList.Count == 0) { break; }
                                        }
                                    }
                                }
                            }

                            // Every ID was found in earlier results, so success is reported
                            // without contacting the service again.
                            if (job.IdList.Count == 0)
                            {
                                InvokeDownloadCompleted(task.type, true, downloadedMeasurements);
                                continue;
                            }

                            // These are set before the start so that ICSDownloadStatusChanged
                            // labels progress with this task's type. The wait loop also begins in
                            // a queued state until the handler reports otherwise.
                            currentDownloadStatus = DownloadStatusEnum.Queued;
                            currentDownloadType = task.type;

                            // An empty Guid means the download was not started, and control falls
                            // through to the failed completion after the try block.
                            Guid downloadId = icsCommand.StartLimitedDownload(job).Result;
                            if (downloadId != Guid.Empty)
                            {
                                job.Id = downloadId;
                                // After a five-second initial wait, the loop polls every second.
                                // It ends only when the status handler moves currentDownloadStatus
                                // out of the queued or in-progress states.
                                Thread.Sleep(5000);
                                while (currentDownloadStatus.IsQueuedOrInProgress())
                                {
                                    Thread.Sleep(1000);
                                }
                                statusMessage = "Done";
                                // Complete and partial results are imported and appended to any
                                // reused measurements. No data still counts as success, with null
                                // if nothing was reused. An error or any other status counts as
                                // success only if earlier results supplied something.
                                switch (currentDownloadStatus)
                                {
                                    case DownloadStatusEnum.FinishedComplete:
                                    case DownloadStatusEnum.FinishedPartial:
                                        IList<Measurement> measurements = DownloadAndExtractMtp(icsCommand.GetDownloadResults(job).Result);
                                        downloadedMeasurements.AddRange(measurements);
                                        InvokeDownloadCompleted(task.type, true, downloadedMeasurements);
                                        break;

                                    case DownloadStatusEnum.FinishedNoData:
                                        if (downloadedMeasurements.Any())
                                        {
                                            InvokeDownloadCompleted(task.type, true, downloadedMeasurements);
                                        }
                                        else
                                        {
                                            InvokeDownloadCompleted(task.type, true, null);
                                        }
                                        break;

                                    case DownloadStatusEnum.FinishedError:
                                    default:
                                        if (downloadedMeasurements.Any())
                                        {
                                            InvokeDownloadCompleted(task.type, true, downloadedMeasurements);
                                        }
                                        else
                                        {
                                            InvokeDownloadCompleted(task.type, false, null);
                                        }
                                        break;
                                }
                                // Skips the shared failure report below, since an outcome was
                                // already raised.
                                continue;
                            }
                        }
                        catch (AggregateException) { }
                        catch (TargetInvocationException) { }
                        catch (IOException) { }
                        catch (WebException) { }
                        // Reached after one of the caught exception types or an empty download
                        // Guid; either way the task is reported as failed.
                        statusMessage = "Done";
                        InvokeDownloadCompleted(task.type, false, null);
                        continue;
                    }


                    // The direct route is chosen by exact type string. An unrecognised type does
                    // nothing and raises no completion.
                    try
                    {
                        if (task.type == "TimeHistoryThirdOctave")
                        {
                            this.DownloadTimeHistory(task.measurements, true /* overall */, true /* thirdOctave */);
                        }
                        else if (task.type == "TimeHistory")
                        {
                            this.DownloadTimeHistory(task.measurements, true /* overall */, false /* thirdOctave */);
                        }
                        else if (task.type == "ThirdOctave")
                        {
                            this.DownloadTimeHistory(task.measurements, false /* overall */, true /* thirdOctave */);
                        }
                        else if (task.type == "Audio")
                        {
                            // When sub numbers are given, only the first measurement number is
                            // passed, together with those sub numbers.
                            if (task.subNumbers != null)
                            {
                                this.DownloadAudio(task.measurements[0], task.subNumbers);
                            }
                            else
                            {
                                this.DownloadAudio(task.measurements);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in a direct download is logged, shown as an aborted status
                        // with the exception message, and reported as unsuccessful.
                        Logger.Exception(ex, TALNERIA.LOGGER_CATEGORY_ERROR);
                        Console.WriteLine("Download Abort");
                        Thread.Sleep(1000);
                        this.statusMessage = Language.DownloadAborted + ": " + ex.Message;
                        this.InvokeDownloadCompleted(task.type, false, null);
                    }
                }
                // The one-second pause runs on every pass, both when the queue is empty and after
                // a task.
                Thread.Sleep(1000);
            }
        }
        #endregion Download Thread

        #region Limited Downloads

        /// <summary>
        /// Stores each status for DownloadThread's polling loop. It maps queued, downloading and
        /// processing to the Querying, Downloading and Uploading progress phases under the current
        /// task type. Finished states are only stored.
        /// </summary>
        private void ICSDownloadStatusChanged(DownloadStatusEnum status, double progress)
        {
            currentDownloadStatus = status;
            if (status.IsQueuedOrInProgress())
            {
                if (status == DownloadStatusEnum.Queued)
                {
                    InvokeDownloadProgress(currentDownloadType, DownloadStatus.Querying, (float)progress);
                }
                else if (status == DownloadStatusEnum.InProgressDownloading)
                {
                    InvokeDownloadProgress(currentDownloadType, DownloadStatus.Downloading, (float)progress);
                }
                else if (status == DownloadStatusEnum.InProgressProcessing)
                {
                    InvokeDownloadProgress(currentDownloadType, DownloadStatus.Uploading, (float)progress);
                }
            }
        }

        /// <summary>
        /// Reads the whole file at the URL into memory and imports it as an MTP archive, returning
        /// the measurements it holds.
        /// </summary>
        private static IList<Measurement> DownloadAndExtractMtp(string url)
        {
            byte[] buffer;
            using (WebClient client = new WebClient())
            {
                buffer = client.DownloadData(url);
            }

            MtpXFile mtp = new MtpXFile("NoiseTools", new SolvoZo.Betta.Data.ImportExport.Zip.WindowsZipFactory());
            using (MemoryStream memoryStream = new MemoryStream(buffer, false))
            {
                // ImportMode values are combined by integer OR so that both format and measurement
                // data are imported in one pass.
                mtp.Import(memoryStream, (SolvoZo.Betta.Data.ImportExport.MtpInfo.ImportMode)((int)SolvoZo.Betta.Data.ImportExport.MtpInfo.ImportMode.Format | (int)SolvoZo.Betta.Data.ImportExport.MtpInfo.ImportMode.Measurements));
            }
            return mtp.Measurements;
        }
        #endregion

        #region Audio Download

        /// <summary>
        /// Gathers audio for the given measurement numbers into Audio and VoiceTag measurements,
        /// then reports them with one completion event. A cancel stops without a completion event.
        /// </summary>
        private void DownloadAudio(int[] measurementNumbers)
        {

            if (cancelDownload)
            {
                return;
            }


            // A mass-storage connection exposes the device as a drive, so WAV files are read
            // directly from its RECORD folder.
            if (connection.Type == "USB-MSD")
            {
                statusMessage = "StartingDownload";
                InvokeDownloadProgress("Audio", DownloadStatus.Querying);
                List<Measurement> measurements = new List<Measurement>();

                string recordFolder = this.connection.ConnectionInfo.DeviceName + System.IO.Path.DirectorySeparatorChar + "RECORD";
                if (!System.IO.Directory.Exists(recordFolder))
                {
                    // A missing RECORD folder completes with no measurements.
                    this.statusMessage = "Done";
                    InvokeDownloadCompleted("Audio", true, measurements);
                    return;
                }

            
                string[] files = System.IO.Directory.GetFiles(recordFolder, "*.wav");
                List<int> actualSequenceNumbers;
                // doNotSkip is true, so sequences with gaps in their sub numbers are still
                // processed.
                var foundSequences = FindSequences(files, out actualSequenceNumbers, true);

                // totalFileSize counts files, not bytes, and is the progress denominator.
                // Requested numbers with no matching sequence add nothing.
                int totalFileSize = 0;
                foreach (var measurementNumber in measurementNumbers)
                {
                    // IndexOf maps a requested sequence number to its position in the parallel
                    // lists returned by FindSequences.
                    int index = actualSequenceNumbers.IndexOf(measurementNumber);
                    if (index >= 0)
                    {
                        totalFileSize += foundSequences[index].Count;
                    }
                }
                int fileProgress = 0;

                foreach (var measurementNumber in measurementNumbers)
                {
                    int index = actualSequenceNumbers.IndexOf(measurementNumber);
                    if (index >= 0)
                    {

                        var voiceTag = new List<string>();
                        var audioSnippets = new List<List<string>>();
                        // Progress is completed files over total files; for example, 3 of 12 files
                        // shows 25.
                        this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((float)fileProgress / (float)totalFileSize) * 100f);
                        InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((float)fileProgress / (float)totalFileSize) * 100f);

                        bool skipRest = false;
                        for (int subNumber = 0; subNumber < foundSequences[index].Count; subNumber++)
                        {
                            try
                            {
                                using (var foundStream = RetryOpen<GFWaveStream>(foundSequences[index][subNumber]))
                                {
                                    if (foundStream.Length > 0 && foundStream.Chunks.ContainsKey("tag"))
                                    {
                                        TagAChunk tag = (TagAChunk)foundStream.Chunks["tag"];
                                        if (tag.IsVoiceTag)
                                        {
                                            voiceTag.Add(foundSequences[index][subNumber]);
                                        }
                                        else if (tag.IsMeasurementAudio)
                                        {
                                            // A file without the Continues flag opens a new
                                            // snippet, and later continuing files join it. Tags of
                                            // start, continue, start give [[a,b],[c]]. On this
                                            // path a leading continuing file has no snippet to
                                            // join, so it is logged and dropped.
                                            if (!tag.Continues)
                                            {
                                                audioSnippets.Add(new List<string>());
                                            }
                                            if (audioSnippets.Count == 0)
                                            {
                                                Logger.Information(LOGGER_CATEGORY_INFO, "Warning: First snippet has the Continues flag and will be ignored.", "File : " +
                                                                   foundSequences[index][subNumber]);
                                            }
                                            else
                                            {
                                                audioSnippets[audioSnippets.Count - 1].Add(foundSequences[index][subNumber]);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // A missing file abandons the rest of this sequence. Progress then
                                // advances by the whole sequence's file count, so the percentage
                                // stays consistent.
                                skipRest = true;
                                break;
                            }

                            // Cancelling returns immediately and raises no completion event.
                            if(cancelDownload)
                            {
                                return;
                            }
                        }
                        if (skipRest)
                        {
                            fileProgress += foundSequences[index].Count;
                            continue;
                        }
                        // The ref overload keeps fileProgress running across measurements, so the
                        // percentage covers the whole request.
                        ProcessAudioFiles(measurements, totalFileSize, ref fileProgress, measurementNumber , voiceTag, audioSnippets);
                    }
                }
                this.statusMessage = "Done";
                InvokeDownloadCompleted("Audio", true, measurements);
                return;
            }
            // Other connections transfer each file into a local cache before processing.
            this.statusMessage = "StartingDownload";
            InvokeDownloadProgress("Audio", DownloadStatus.Querying);

            List<Measurement> returnMeasurements = new List<Measurement>();

            //WE KEEP TRACK OF THE NUMBER OF FILES HERE TO DO OUR DOWNLOAD PROGRESS
            int fileCount = 0;
            int progress = 0;

            // Cache files go under CachePath plus the serial number; CreateDirectory does nothing
            // if the folder already exists.
            string localFolder = this.CachePath + this.SerialNumber + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(localFolder);
            #region First pass. Display file progress. Find out amount of progress.
            // Each measurement's extra info may contain an "OWn" item giving the number of extra
            // files, so n+1 files are expected. For example, "OW2" means files 0, 1 and 2. A
            // measurement without extra info is skipped in this pass, and in the loop below.
            Dictionary<int, int> overWriteFileCount = new Dictionary<int, int>();
            foreach (var measurementNumber in measurementNumbers)
            {
                if (!CurrentDownloadExtraInfo.ContainsKey(measurementNumber))
                {
                    Logger.Warning(TALNERIA.LOGGER_CATEGORY_WARNING, "Extra Info Not Found", measurementNumber.ToString());
                    continue;
                }
                int overWrite = 0;
                // Extra info is a ';'-separated list, and the last "OW" item wins. A non-numeric
                // value after "OW" makes int.Parse throw, which DownloadThread catches and reports
                // as aborted.
                var s = CurrentDownloadExtraInfo[measurementNumber].Split(';');
                foreach (var item in s)
                {
                    if (item.StartsWith("OW"))
                    {
                        overWrite = int.Parse(item.Substring(2));
                    }
                }
                //WE ALWAYS READ THE FIRST FILE TO GET THE HEADER INFO
                fileCount += (overWrite + 1);
                // Dictionary.Add throws if the same measurement number is requested twice.
                overWriteFileCount.Add(measurementNumber, overWrite);
            }
            #endregion First pass. Display file progress. Find out amount of progress.


            // Passed to DownloadFile so progress within a file adds p to the count of finished
            // files, keeping the percentage on the same file-count scale.
            ProgressDelegate localProgress = (float p) =>
            {
                this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((progress + p) / (float)fileCount) * 100f);
                InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((progress + p) / (float)fileCount) * 100f);
            };
            #region New Numbering scheme. Acquires a unique sequence of URLS for each audio snippet.

            // Live data streaming is stopped during transfers and restarted afterwards only if it
            // was running before, also after a cancel or an exception.
            bool dataLoggingRestart = liveEnabled;
            // Live streams are captured here, before they are stopped, so the finally block can
            // restart only those that were running.
            bool fastDataLoggingRestart = fastLiveEnabled;
            StopLiveData();
            StopFastLiveData();
            try
            {
                for (int i = 0; i < measurementNumbers.Length; ++i)
                {
                    if (!overWriteFileCount.ContainsKey(measurementNumbers[i]))
                    {
                        continue;
                    }
                    List<string> downloadedFiles = new List<string>();

                    bool moreFiles = true;
                    uint counter = 0;
                    while (moreFiles)
                    {
                        List<byte> streamBytes;
                        // The counter is the file index within the measurement. With OW2, files 0,
                        // 1 and 2 are requested and the loop then stops. Any transfer result other
                        // than OK ends the loop early.
                        if (this.DownloadFile("RECORD", (uint)measurementNumbers[i],
                                 counter, out streamBytes, localProgress, false, true) == FileTransferState.OK)
                        {
                            // Each transferred file is written to a temporary path named by
                            // measurement number and counter.
                            var tempPath = localFolder + "RECORD " + (uint)measurementNumbers[i] + " " + counter + ".wav";

                            byte[] content = new byte[streamBytes.Count];
                            streamBytes.CopyTo(content, 0);

                            File.WriteAllBytes(tempPath, content);

                            downloadedFiles.Add(tempPath);
                            ++counter;
                            if (counter > overWriteFileCount[measurementNumbers[i]])
                            {
                                moreFiles = false;
                            }
                        }
                        else
                        {
                            moreFiles = false;
                        }
                        // Returning here still runs the finally block, so live data restarts, but
                        // no completion event is raised.
                        if (cancelDownload)
                        {
                            return;
                        }
                        // Progress counts every attempted file, including one whose transfer
                        // failed.
                        ++progress;
                        this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((float)progress / fileCount) * 100f);
                        InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((float)progress / fileCount) * 100f);
                    }

                    var audioSnippets = new List<List<string>>();
                    var voiceTag = new List<string>();

                    // Classification works as on the mass-storage path, except that a leading
                    // continuing file gets a new snippet instead of being dropped.
                    for (int j = 0; j < downloadedFiles.Count; ++j)
                    {
                        using (var foundStream = new GFWaveStream(downloadedFiles[j], System.IO.FileAccess.Read))
                        {
                            if (foundStream.Length > 0 && foundStream.Chunks.ContainsKey("tag"))
                            {
                                TagAChunk tag = (TagAChunk)foundStream.Chunks["tag"];
                                if (tag.IsVoiceTag)
                                {
                                    voiceTag.Add(downloadedFiles[j]);
                                }
                                else if (tag.IsMeasurementAudio)
                                {
                                    if (!tag.Continues)
                                    {
                                        audioSnippets.Add(new List<string>());
                                    }
                                    if (audioSnippets.Count == 0)
                                    {
                                        Logger.Warning(LOGGER_CATEGORY_WARNING, "Download Audio", "Warning: first snippet has continues flag!");
                                        audioSnippets.Add(new List<string>());
                                    }
                                    audioSnippets[audioSnippets.Count - 1].Add(downloadedFiles[j]);
                                }
                            }
                        }
                        if (cancelDownload)
                        {
                            return;
                        }
                    }
                    // This overload passes a file count of zero, which turns off progress
                    // reporting inside ProcessAudioFiles.
                    ProcessAudioFiles(returnMeasurements, measurementNumbers[i], voiceTag, audioSnippets);
                    // Only the temporary per-file copies are deleted; the combined output files
                    // remain. Delete errors are ignored.
                    foreach (var path in downloadedFiles)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (CommunicationException)
            {

            }
            finally
            {
                // Restarts run whether the loop ended normally, was cancelled or threw, using the
                // data types last requested for each stream.
                if(dataLoggingRestart)
                {
                    StartLiveData(currentLiveDataTypes);
                }
                if(fastDataLoggingRestart)
                {
                    StartFastLiveData(currentFastLiveDataTypes);
                }
            }
            // A CommunicationException is swallowed above, so this still reports success with
            // whatever measurements were gathered.
            this.statusMessage = "Done";
            InvokeDownloadCompleted("Audio", true, returnMeasurements);
            #endregion New Numbering scheme. Acquires a unique sequence of URLS for each audio snippet.
        }


        /// <summary>
        /// Calls the main overload with a file count of zero, so no progress is computed or
        /// reported.
        /// </summary>
        private void ProcessAudioFiles(List<Measurement> measurements, int sequenceNumber, List<string> voiceTag, List<List<string>> audioSnippets)
        {
            int dummy = 0;
            ProcessAudioFiles(measurements, 0, ref dummy, sequenceNumber, voiceTag, audioSnippets);
        }

        /// <summary>
        /// Builds at most one VoiceTag measurement and one Audio measurement per snippet, appending
        /// them to measurements. When fileCount is non-zero, progress advances by the number of
        /// files consumed.
        /// </summary>
        private void ProcessAudioFiles(List<Measurement> measurements, int fileCount, ref int progress, int sequenceNumber, List<string> voiceTag, List<List<string>> audioSnippets)
        {
            // Voice tags become measurements only for the Community noise system; on other systems
            // they are ignored.
            if (voiceTag.Count > 0 && this.CurrentNoiseSystem == NoiseSystem.Community)
            {
                byte[] voiceTagRaw;
                using (MemoryStream ms = new MemoryStream())
                {
                    GFWaveStream.Combine(ms, voiceTag, null);
                    voiceTagRaw = ms.ToArray();
                }
                // PrepareVoiceTag returns the processed bytes and a bit rate; a rate of 16000 is
                // recorded in ParameterData as "VT16000".
                voiceTagRaw = PrepareVoiceTag(voiceTagRaw, out int bitRate);
                BasicMeasurement measurement = new BasicMeasurement();
                measurement.TypeName = "VoiceTag";
                measurement.Add(new BasicValue("Measurement", sequenceNumber));
                measurement.Add(new BasicValue("Data", voiceTagRaw));
                if (bitRate == 16000)
                {
                    measurement.ParameterData = "VT16000";
                }
                measurements.Add(measurement);
                // A zero fileCount skips reporting, which also avoids dividing by zero.
                if (fileCount != 0)
                {
                    progress += voiceTag.Count;
                    this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((float)progress / fileCount) * 100f);
                    InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((float)progress / fileCount) * 100f);
                }
            }
            if (audioSnippets.Count > 0)
            {
                foreach (var audioSnippet in audioSnippets)
                {

                    // The snippet's start time comes from the sequence header of its first file.
                    DateTime startTime = default(DateTime);
                    using (GFWaveStream startTimeStream = new GFWaveStream(audioSnippet[0], System.IO.FileAccess.Read))
                    {
                        startTime = startTimeStream.Sequence.StartTime;
                    }
                    // The combined file name joins the serial number, the start time as yyyy-MM-dd
                    // HHmmss and the sequence number. Two snippets with the same start second
                    // would therefore share a path.
                    String actualFile = CachePath + SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + sequenceNumber + ".wav";
                    // Lambdas cannot capture a ref parameter, so the current progress is copied
                    // into a local for the combine callback.
                    int tempProgress = progress;
                    GFWaveStream.ProgressDelegate combineProgressDelegate = null;
                    if (fileCount != 0)
                    {
                        combineProgressDelegate = (combineProgress) =>
                        {
                            this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((float)(tempProgress + combineProgress) / fileCount) * 100f);
                            InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((float)(tempProgress + combineProgress) / fileCount) * 100f);

                        };
                    }
                    GFWaveStream.Combine(actualFile, audioSnippet.ToArray(), combineProgressDelegate);
                    int measurementSeconds = 0;
                    using (GFWaveStream totalLengthStream = new GFWaveStream(actualFile, System.IO.FileAccess.Read))
                    {
                        // Duration is data length divided by byte rate, rounded to whole seconds;
                        // for example, 960000 bytes at 32000 bytes per second gives 30 seconds.
                        measurementSeconds = (int)Math.Round((float)totalLengthStream.Length / totalLengthStream.ByteRate, 0);
                    }
                    BasicMeasurement measurement = new BasicMeasurement();
                    measurement.TypeName = "Audio";
                    // Community measurements carry the sequence number, and Signature measurements
                    // carry the instrument's database ID. Other systems get neither.
                    if (this.CurrentNoiseSystem == NoiseSystem.Community)
                    {
                        measurement.Add(new BasicValue("Measurement", sequenceNumber));
                    }
                    else if (this.CurrentNoiseSystem == NoiseSystem.Signature)
                    {
                        measurement.InstrumentID = instrumentDatabaseID;
                    }
                    measurement.Add(new BasicValue("StartTime", startTime));
                    measurement.Add(new BasicValue("EndTime", startTime.AddSeconds(measurementSeconds)));
                    measurement.Add(new BasicValue("FileName", actualFile));
                    measurements.Add(measurement);
                    if (fileCount != 0)
                    {
                        // Each snippet advances progress by the number of files combined into it.
                        progress += audioSnippet.Count;
                    }
                }

                // A final report after all snippets makes the shown percentage match the files
                // actually consumed.
                if (fileCount != 0)
                {
                    this.statusMessage = "DownloadingAudioPercent;" + Math.Round(((float)progress / fileCount) * 100f);
                    InvokeDownloadProgress("Audio", DownloadStatus.Downloading, ((float)progress / fileCount) * 100f);
                }
            }
        }

        #endregion Audio Download
    }
}
