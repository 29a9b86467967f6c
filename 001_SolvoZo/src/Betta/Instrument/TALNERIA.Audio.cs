/*
 * Fetches the audio recorded for one measurement from the instrument and reports it as
 * measurements through the download progress and completion events. When the connection type is
 * USB-MSD, the wave snippets are read straight from the device's RECORD folder, sorted into voice
 * tags and drive-by recordings, and each group is joined into one file. On other connections the
 * selected snippets are transferred one by one into a per-serial cache folder and joined into a
 * single file. PrepareVoiceTag turns the joined voice tag into peak-normalised 16-bit samples held
 * in memory. Progress is counted in snippets, and a cancel returns early without raising the
 * completion event.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Timers;

using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Audio;
using SolvoZo.API;
using SolvoZo.SMS.Error;

using Timer = System.Timers.Timer;

namespace SolvoZo.Betta.Instrument
{
    internal partial class TALNERIA : SLM, IInstrument
    {
        #region - Audio -

        /// <summary>
        /// Each entry of subNumbers selects a recording. In the USB-MSD path it is compared with a
        /// snippet's position in the measurement's file list; in the other path it is sent to the
        /// instrument as the sub-number of a RECORD file.
        /// </summary>
        private void DownloadAudio(int measurementNumber, int[] subNumbers)
        {
            // A cancel that is already set ends the call before any event is raised.
            if (cancelDownload)
                return;

            if (connection.Type == "USB-MSD")
            {
                statusMessage = "StartingDownload";
                InvokeDownloadProgress("Audio", DownloadStatus.Ok);
                
                var measurements = new List<Measurement>();
                // The device name serves as the root directory here, so the snippets are read as
                // ordinary files.
                var sessionPath = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "RECORD";

                // A missing RECORD folder reports completion with an empty list.
                if (!Directory.Exists(sessionPath))
                {
                    statusMessage = "Done";
                    InvokeDownloadCompleted("Audio", true, measurements);
                    return;
                }

                // Find wave sequences
                var allSequences = FindSequences(Directory.GetFiles(sessionPath, "*.wav"), out List<int> measurementNumbers, false);

                // The indices of the snippets where the measurement audio has continue flag equal zero.
                var subs = new List<int>(subNumbers);

                int progress = 0;
                int fileCount = 0;

                // measurementNumbers runs parallel to allSequences, so the position of the number
                // picks that measurement's file list. An unknown number skips straight to
                // completion with no measurements.
                int index = measurementNumbers.IndexOf(measurementNumber);
                if (index >= 0)
                {
                    fileCount = allSequences[index].Count;
                    
                    var voiceTagList = new List<string>();
                    var driveByList = new List<List<string>>();

                    statusMessage = "DownloadingAudioPercent;" + Math.Round((float)progress/ fileCount * 100.0f);
                    InvokeDownloadProgress("Audio", DownloadStatus.Working, (float)progress / fileCount * 100.0f);

                    // processing carries the decision made at the last snippet that started a
                    // recording (Continues false) over to the continuation snippets that follow
                    // it, so a drive-by is kept or dropped as a whole. Voice tag snippets leave it
                    // unchanged.
                    bool processing = false;
                    for (int i = 0; i < allSequences[index].Count; i++)
                    {
                        using (var stream = RetryOpen<GFWaveStream>(allSequences[index][i]))
                        {
                            // Empty files and files without a tag chunk are ignored and are not
                            // counted as progress.
                            if (stream.Length > 0 && stream.Chunks.ContainsKey("tag"))
                            {
                                var gfTagA = ((TagAChunk) stream.Chunks["tag"]);

                                if (gfTagA.IsVoiceTag)
                                {
                                    voiceTagList.Add(allSequences[index][i]);
                                }
                                else if (gfTagA.IsMeasurementAudio)
                                {
                                    if (!gfTagA.Continues)
                                    {
                                        // For example, with subNumbers {2} and snippets 0 to 4
                                        // where only 0 and 2 start a recording, snippets 2, 3 and
                                        // 4 form the single drive-by, and 0 and 1 are skipped.
                                        processing = subs.Contains(i);

                                        if (processing)
                                            driveByList.Add(new List<string>());
                                    }

                                    if (processing)
                                    {
                                        // Just to be sure
                                        if (driveByList.Count == 0)
                                        {
                                            Logger.Warning(LOGGER_CATEGORY_WARNING, "Download Audio", "Warning: first snippet has continues flag!");
                                            driveByList.Add(new List<string>());
                                        }

                                        driveByList[driveByList.Count - 1].Add(allSequences[index][i]);
                                    }
                                }
                            }
                        }
                        
                        // Cancel is checked after each snippet, once its stream has been closed.
                        if (cancelDownload)
                            return;
                    }
                        
                    // Voice tag
                    if (voiceTagList.Count > 0)
                    {
                        int samplerate;
                        var fileData = new byte[0];
                        using (var streamWave = new MemoryStream())
                        {
                            // All voice tag snippets are joined in memory rather than on disk,
                            // since only the normalised samples are kept.
                            GFWaveStream.Combine(streamWave, voiceTagList, null);
                            fileData = streamWave.ToArray();
                        }
                        // samplerate comes from the joined wave; a non-PCM wave yields a null
                        // array and rate 0, which are stored as they are.
                        fileData = PrepareVoiceTag(fileData, out samplerate);

                        var m = new BasicMeasurement();
                        m.TypeName = "VoiceTag";
                        m.Add(new BasicValue("Measurement", measurementNumber));
                        m.Add(new BasicValue("Data", fileData));
                        // Only a 16 kHz voice tag is marked with the parameter string; other rates
                        // leave ParameterData unset.
                        if (samplerate == 16000)
                            m.ParameterData = "VT16000";

                        measurements.Add(m);
                        progress += voiceTagList.Count;
                        statusMessage = "DownloadingAudioPercent;" + Math.Round((float)progress/ fileCount * 100.0f);
                        InvokeDownloadProgress("Audio", DownloadStatus.Working, (float)progress / fileCount * 100.0f);
                    }
                
                    // Drive by
                    if (driveByList.Count > 0)
                    {
                        foreach (var driveBy in driveByList)
                        {
                            var startTime = new DateTime();

                            // The start time of the group's first snippet becomes the start of the
                            // whole drive-by and part of its file name.
                            using (var stream = new GFWaveStream(driveBy[0], FileAccess.Read))
                                startTime = stream.Sequence.StartTime;

                            // The combined file goes straight into CachePath, named from the
                            // serial number, the start time formatted as yyyy-MM-dd HHmmss and the
                            // measurement number.
                            var fileName = CachePath + SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + measurementNumber + ".wav";
                            
                            // The combine callback adds p to the snippets already counted before
                            // this drive-by, so progress moves while one drive-by is being joined.
                            GFWaveStream.ProgressDelegate combineProgress = (int p) =>
                            {
                                statusMessage = "DownloadingAudioPercent;" + Math.Round((float)(progress + p)/ fileCount * 100.0f);
                                InvokeDownloadProgress("Audio", DownloadStatus.Working, (float)(progress + p) / fileCount * 100.0f);
                            };
                            GFWaveStream.Combine(fileName, driveBy.ToArray(), combineProgress);

                            int driveByLength;

                            // Length over ByteRate is rounded to whole seconds. For example,
                            // 1,440,000 at 96,000 per second gives 15, so EndTime is StartTime
                            // plus 15 s.
                            using (var streamDriveBy = new GFWaveStream(fileName, FileAccess.Read))
                                driveByLength = (int)Math.Round((float)streamDriveBy.Length / streamDriveBy.ByteRate, 0);

                            var m = new BasicMeasurement();
                            m.TypeName = "Audio";

                            // Under NoiseTools the measurement is identified by its number, under
                            // DataBase by the instrument's database ID; any other noise system
                            // sets neither.
                            if (CurrentNoiseSystem == NoiseSystem.NoiseTools)
                                m.Add(new BasicValue("Measurement", measurementNumber));
                            else if (CurrentNoiseSystem == NoiseSystem.DataBase)
                                m.InstrumentID = instrumentDatabaseID;

                            m.Add(new BasicValue("StartTime", startTime));
                            m.Add(new BasicValue("EndTime", startTime.AddSeconds(driveByLength)));
                            m.Add(new BasicValue("FileName", fileName));

                            measurements.Add(m);
                            // Progress advances by the snippet count of the drive-by just
                            // combined.
                            progress += driveBy.Count;
                        }

                        statusMessage = "DownloadingAudioPercent;" + Math.Round((float)progress/ fileCount * 100.0f);
                        InvokeDownloadProgress("Audio", DownloadStatus.Working, (float)progress / fileCount * 100.0f);
                    }
                }
                statusMessage = "Done";
                InvokeDownloadCompleted("Audio", true, measurements);
            }
            else
            {
                statusMessage = "StartingDownload";
                InvokeDownloadProgress("Audio", DownloadStatus.Ok);
                
                var measurements = new List<Measurement>();

                int progress = 0;
                // Here progress is counted per requested file, since each sub-number is one
                // transfer.
                int fileCount = subNumbers.Length;

                int m = measurementNumber;
                
                // Single snippets are cached in a subfolder per serial number, while the combined
                // result is written to CachePath itself.
                var cachePath = CachePath + SerialNumber + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(cachePath);

                var audioSequences = new List<string>();
                bool isLiveActive;
                bool isFastLiveActive;

                // Reports progress during one transfer as the files completed plus p, divided by
                // fileCount.
                ProgressDelegate downloadProgress = (float p) =>
                {
                    statusMessage = "DownloadingAudioPercent;" + Math.Round((progress + p) / fileCount * 100.0f);
                    InvokeDownloadProgress("Audio", DownloadStatus.Working, (progress + p) / fileCount * 100.0f);
                };

                // Live streams are paused during the transfer and restarted afterwards only if
                // they were running, also after a cancel, a failed transfer or an exception.
                isLiveActive = liveEnabled;
                isFastLiveActive = fastLiveEnabled;

                // Both streams are stopped before the try, so the finally block that restarts them
                // covers every transfer.
                StopLiveData();
                StopFastLiveData();

                try
                {
                    foreach(var subNumber in subNumbers)
                    {
                        var filedata = new List<byte>();
                        // A transfer that does not end in OK stops the loop, but the files already
                        // fetched are still joined and reported below.
                        if (DownloadFile("RECORD", (uint)m, (uint)subNumber, out filedata, downloadProgress, false, true) != FileTransferState.OK)
                            break;

                        var fileName = cachePath + "RECORD " + m + " " + subNumber + ".wav";

                        // The received bytes are copied out of the list so they can be written to
                        // disk in one call.
                        var dataArray = new byte[filedata.Count];
                        filedata.CopyTo(dataArray, 0);

                        File.WriteAllBytes(fileName, dataArray);
                        audioSequences.Add(fileName);

                        progress++;
                        statusMessage = "DownloadingAudioPercent;" + Math.Round((float)progress/ fileCount * 100.0f);
                        InvokeDownloadProgress("Audio", DownloadStatus.Working, (float)progress / fileCount * 100.0f);

                        // A cancel returns from inside the try, so the finally block still runs
                        // but no completion event is raised.
                        if (cancelDownload)
                            return;
                    }

                    // The fetched files, in the order of subNumbers, are joined into one recording
                    // whose start time is taken from the first file.
                    if (audioSequences.Count > 0)
                    {
                        var startTime = new DateTime();

                        using (var stream = new GFWaveStream(audioSequences[0], FileAccess.Read))
                            startTime = stream.Sequence.StartTime;

                        var fileName = CachePath + SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + measurementNumber + ".wav";

                        GFWaveStream.Combine(fileName, audioSequences.ToArray(), null);

                        int audioLength;

                        // Duration is computed as in the USB-MSD path, rounding Length over
                        // ByteRate to whole seconds.
                        using (var streamAudio = new GFWaveStream(fileName, FileAccess.Read))
                            audioLength = (int)Math.Round((float)streamAudio.Length / streamAudio.ByteRate, 0);

                        var me = new BasicMeasurement();
                        me.TypeName = "Audio";

                        if (CurrentNoiseSystem == NoiseSystem.NoiseTools)
                            me.Add(new BasicValue("Measurement", measurementNumber));
                        else if (CurrentNoiseSystem == NoiseSystem.DataBase)
                            me.InstrumentID = instrumentDatabaseID;

                        me.Add(new BasicValue("StartTime", startTime));
                        me.Add(new BasicValue("EndTime", startTime.AddSeconds(audioLength)));
                        me.Add(new BasicValue("FileName", fileName));

                        measurements.Add(me);
                    }
                }
                catch (Communication.CommunicationException)
                {
                    // Nothing to do here...
                    // DownloadCompeleted() Invoked - since we do not know how much was actually downloeded
                }
                finally
                {
                    // A communication failure on restart is ignored, so the audio fetched so far is
                    // still reported.
                    try
                    {
                        if(isLiveActive)
                        {
                            StartLiveData(currentLiveDataTypes);
                        }

                        if(isFastLiveActive)
                        {
                            StartFastLiveData(currentFastLiveDataTypes);
                        }
                    }
                    catch (Communication.CommunicationException)
                    {
                    }
                }
                
                // Reached after success, a failed transfer or a communication error, so the list
                // may hold no measurement at all.
                statusMessage = "Done";
                InvokeDownloadCompleted("Audio", true, measurements);
            }
        }

        /// <summary>
        /// Reads a PCM wave held in memory and returns its samples rescaled so the largest
        /// magnitude fills the 16-bit range, as raw little-endian Int16 values with no wave header.
        /// sampleRate gives the rate of those samples; a non-PCM input returns null with rate 0.
        /// </summary>
        private static byte[] PrepareVoiceTag(byte[] vtData, out int sampleRate)
        {
            var values = new int[0];
            using (GFWaveStream streamWave = new GFWaveStream(new MemoryStream(vtData)))
            {
                if (streamWave.Format == AudioFormat.PCM)
                {
                    sampleRate = streamWave.SampleRate;
                    // The count passed to ReadInts is the number of sample frames. For example,
                    // 32,000 bytes of 16-bit mono gives 32000 / 2 / 1 = 16,000 values.
                    values = streamWave.ReadInts((int)streamWave.Length / (streamWave.BitsPerSample / 8) / streamWave.ChannelCount, 0);
                }
                else
                {
                    sampleRate = 0;
                    return null;
                }
            }

            // Min and max start at the opposite extremes so the first sample sets both.
            var minValue = Int32.MaxValue;
            var maxValue = Int32.MinValue;
            foreach (var value in values)
            {
                if (value > maxValue)
                    maxValue = value;
                if (value < minValue)
                    minValue = value;
            }

            byte[] data;
            using (var stream = new MemoryStream())
            {
                // The writer is disposed, which flushes it, before ToArray reads the buffer;
                // leaveOpen keeps the memory stream open for that.
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, true))
                {
                    // The peak is the larger of the highest value and the magnitude of the lowest.
                    // For a peak of 8,192 the scale is 32767 / 8192 ≈ 4.0, so 8,192 maps to 32,767
                    // and -8,192 to -32,767.
                    int max = Math.Max(maxValue, Math.Abs(minValue));
                    float scale = (float)Int16.MaxValue / max;
                    for (int i = 0; i < values.Length; i++)
                    {
                        // The cast truncates the scaled value toward zero.
                        Int16 sample = (Int16)(values[i] * scale);
                        writer.Write(sample);
                    }
                }
                data = stream.ToArray();
            }

            return data;
        }

        #endregion
    }
}
