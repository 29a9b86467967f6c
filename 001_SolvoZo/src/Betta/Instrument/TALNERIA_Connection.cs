/*
 * Sends instrument commands and collects measurement lists for this instrument over one of three
 * routes: a download job on a remote service (IsUsingIcs), a directory scan for a "USB-MSD"
 * connection, or paged downloads of overview files over the instrument link. The approval methods
 * and ProcessApproval share lastApprovalResponse: a sender clears it, sends a command, then polls
 * until ProcessApproval stores a reply. Measurement listing runs on thread-pool threads and
 * reports through InvokeDownloadProgress and InvokeDownloadCompleted. Paging keeps state in
 * moreMeasurements and moreMeasNumber, so ListMeasurements must run before ListMoreMeasurements.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.Ics.Data;
using SolvoZo.SMS.Error;
using ImportExport = SolvoZo.Betta.Data.ImportExport;

#pragma warning disable CS0252

namespace SolvoZo.Betta.Instrument
{
    partial class TALNERIA : SLM, SolvoZo.API.IInstrument
    {
        #region Lots More Measurements

        /// <summary>
        /// Packs the update details into a FirmwareUpdateLog, marshals it to raw bytes and sends
        /// them Base64-encoded after the "FIRMWARELOG" prefix; no reply is awaited.
        /// </summary>
        public override void LogFirmwareUpdate(DateTime time, Version fromVersion, Version fromSharc, int fromBackup, int fromBootloader, Version toVersion, Version toSharc, int toBackup, int toBootloader, int countApplication, int countSharc, int countBackup, int countBootloader, FirmwareUploader uploader, FirmwareUpdateStatus status)
        {
            var value = new FirmwareUpdateLog(time, fromVersion, fromSharc, fromBackup, fromBootloader, toVersion, toSharc, toBackup, toBootloader, countApplication, countSharc, countBackup, countBootloader, uploader, status);
            var bytes = StructToBytes(value);
            connection.Send("FIRMWARELOG" + Convert.ToBase64String(bytes) + "\r\n");
        }

        /// <summary>
        /// Returns the unmanaged, marshalled layout of the object, so its size and byte order
        /// follow the struct's marshalling attributes rather than the managed layout; a temporary
        /// HGlobal block holds the copy between StructureToPtr and Copy.
        /// </summary>
        protected static byte[] StructToBytes(object structObj)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(structObj);
            IntPtr structPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

            System.Runtime.InteropServices.Marshal.StructureToPtr(structObj, structPtr, true);

            byte[] bytes = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(structPtr, bytes, 0, size);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(structPtr);

            return bytes;
        }

        /// <summary>
        /// Builds a hex string from the approval entries, then sends a set command and a commit
        /// command, each retried up to three times until the reply matches the expected text; if no
        /// attempt matches, the method still returns without raising an exception.
        /// </summary>
        public override void UpdateApprovalTable(object approvalTable)
        {
            var approvalTable2 = (approval)approvalTable;

            var sbBuffer = new System.Text.StringBuilder();
            foreach (var table in approvalTable2.entry)
            {
                var entryBuffer = new System.Text.StringBuilder();
                // Each entry becomes three 4-digit uppercase hex fields, e.g. Version "300", Sharc
                // "12" and approval flags 5 give "012C000C0005"; int.Parse throws on non-numeric
                // text.
                entryBuffer.Append(int.Parse(table.Version).ToString("X4"));
                entryBuffer.Append(int.Parse(table.Sharc).ToString("X4"));
                entryBuffer.Append(ApprovalFlags.StringsToInt(table.Approval).ToString("X4"));
                // The entry's 12 characters are appended twice in a row, so every entry takes 24
                // characters of the command.
                sbBuffer.Append(entryBuffer.ToString());
                sbBuffer.Append(entryBuffer.ToString());
            }

            // A set attempt counts as accepted only when the reply echoes the full command,
            // including its trailing CRLF.
            for (int i = 0; i < 3; i++)
            {
                lastApprovalResponse = null;
                connection.Send("APPROVAL TABLE SET" + sbBuffer.ToString() + "\r\n");
                WaitApprovalResponse();
                if (lastApprovalResponse == "APPROVAL TABLE SET" + sbBuffer.ToString() + "\r\n")
                {
                    break;
                }
            }

            // The commit attempt counts as accepted only when the reply is the commit text
            // followed by the same table string and CRLF.
            for (int i = 0; i < 3; i++)
            {
                lastApprovalResponse = null;
                connection.Send("APPROVAL TABLE COMMIT" + "\r\n");
                WaitApprovalResponse();
                if (lastApprovalResponse == "APPROVAL TABLE COMMIT" + sbBuffer.ToString() + "\r\n")
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Asks the instrument for its approval flags; an empty list is returned when no reply
        /// arrives within the wait or the reply has another prefix.
        /// </summary>
        public override IList<string> GetApproval()
        {
            IList<string> list = new List<string>();
            lastApprovalResponse = null;
            connection.Send("APPROVAL INSTRUMENT GET" + "\r\n");
            WaitApprovalResponse();
            if (lastApprovalResponse != null && lastApprovalResponse.StartsWith("APPROVAL INSTRUMENT GET"))
            {

                // 23 is the length of "APPROVAL INSTRUMENT GET", so the remainder is parsed as a
                // hex 16-bit value and expanded to flag names; text that is not valid hex or
                // exceeds 0xFFFF throws.
                list = ApprovalFlags.IntToStrings(ushort.Parse(lastApprovalResponse.Remove(0, 23),
                    System.Globalization.NumberStyles.AllowHexSpecifier));
            }

            return list;
        }

        /// <summary>
        /// Polls every 5 ms until lastApprovalResponse is set or the counter reaches 3000, i.e.
        /// about three seconds at most; callers must clear the field before sending or a stale
        /// reply ends the wait at once.
        /// </summary>
        private void WaitApprovalResponse()
        {
            for (int i = 0; ((lastApprovalResponse == null) && (i < 3000)); i += 5)
            {
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Stores the reply that WaitApprovalResponse is polling for.
        /// </summary>
        private void ProcessApproval(string data)
        {
            lastApprovalResponse = data;
        }

        /// <summary>
        /// Starts a background listing of the newest measurements and returns at once; the result
        /// arrives through InvokeDownloadCompleted with success false on failure.
        /// </summary>
        public override void ListMeasurements()
        {
            if (IsUsingIcs)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var job = new DownloadJob
                        {
                            SerialNumber = this.SerialNumber,
                            ModelNumber = this.ModelNumber,
                            Types = new[] { "Measurement" }
                        };
                        currentDownloadStatus = DownloadStatusEnum.InProgressDownloading;
                        currentDownloadType = "Measurement";
                        // Blocks the pool thread on the task; a fault surfaces as
                        // AggregateException and goes to the failure report below.
                        var id = icsCommand.StartDownload(job).Result;
                        if (id != Guid.Empty)
                        {
                            job.Id = id;
                            // After the initial pause the loop relies on currentDownloadStatus
                            // being changed outside this delegate; it polls once per second with
                            // no time limit.
                            System.Threading.Thread.Sleep(5000);
                            while (currentDownloadStatus.IsQueuedOrInProgress())
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            statusMessage = "Done";
                            // Complete and partial results are fetched as an MtpX archive and
                            // imported, no-data counts as success with a null list, and any other
                            // final status is a failure.
                            switch (currentDownloadStatus)
                            {
                                case DownloadStatusEnum.FinishedComplete:
                                case DownloadStatusEnum.FinishedPartial:
                                    var url = icsCommand.GetDownloadResults(job).Result;
                                    byte[] bytes;
                                    using (var webClient = new System.Net.WebClient())
                                    {
                                        bytes = webClient.DownloadData(url);
                                    }
                                    var mtpx = new ImportExport.MtpXFile("NoiseTools", new ImportExport.Zip.WindowsZipFactory());
                                    using (var ms = new System.IO.MemoryStream(bytes, false))
                                    {
                                        mtpx.Import(ms, ImportExport.MtpInfo.ImportMode.Complete);
                                    }
                                    InvokeDownloadCompleted("Measurement", true, mtpx.Measurements);
                                    break;
                                case DownloadStatusEnum.FinishedNoData:
                                    InvokeDownloadCompleted("Measurement", true, null);
                                    break;
                                default:
                                    InvokeDownloadCompleted("Measurement", false, null);
                                    break;
                            }
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    catch (System.Net.WebException)
                    {
                    }
                    // Reached when the job id is Guid.Empty or when an AggregateException or
                    // WebException was caught.
                    statusMessage = "Done";
                    InvokeDownloadCompleted("Measurement", false, null);
                });
            }
            else if (connection.Type == "USB-MSD")
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    // For a mass-storage connection the measurements are read from the device's
                    // directory instead of being downloaded.
                    var measurements = ProcessDirectory(connection.ConnectionInfo.DeviceName);
                    statusMessage = "Done";
                    InvokeDownloadCompleted("Measurement", true, measurements);
                });
            }
            else
            {
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate
                {
                    // -1 makes DownloadOverview start from the newest stored order number.
                    moreMeasurements = DownloadOverview(-1);
                    CurrentDownloadExtraInfo.Clear();
                    foreach (BasicMeasurement m in moreMeasurements)
                    {
                        if (m.TypeName == "Measurement")
                        {
                            // Extra parameter data is kept per sequence number, only for items of
                            // type "Measurement", not for calibration or placeholder items.
                            CurrentDownloadExtraInfo.Add((int)m.Get<BasicValue>("SequenceNum").Value, m.ParameterData);
                        }
                    }

                    statusMessage = "Done";
                    InvokeDownloadCompleted("Measurement", true, moreMeasurements);
                }));
            }
        }

        /// <summary>
        /// Fetches the next older batch and republishes the whole combined list; it does nothing,
        /// and raises no event, for "USB-MSD" connections or before a first ListMeasurements has
        /// filled moreMeasurements.
        /// </summary>
        public override void ListMoreMeasurements()
        {
            if (connection.Type != "USB-MSD")
            {
                if (moreMeasurements != null)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate
                    {
                        var result = new List<Measurement>(moreMeasurements.Count);
                        foreach (var m in moreMeasurements)
                        {
                            // The placeholder that signals more data is removed so that only the
                            // newest batch's placeholder, if any, stays in the list.
                            if (m.TypeName != "FakeMoreMeasurement")
                            {
                                result.Add(m);
                            }
                        }
                        // moreMeasNumber was already lowered by the previous batch, so this
                        // continues with older order numbers.
                        result.AddRange(DownloadOverview(moreMeasNumber));
                        moreMeasurements = result.ToArray();
                        CurrentDownloadExtraInfo.Clear();
                        foreach (BasicMeasurement m in moreMeasurements)
                        {
                            if (m.TypeName == "Measurement")
                            {
                                CurrentDownloadExtraInfo.Add((int)m.Get<BasicValue>("SequenceNum").Value, m.ParameterData);
                            }
                        }
                        statusMessage = "Done";
                        InvokeDownloadCompleted("Measurement", true, moreMeasurements);
                    }));
                }
            }
        }

        /// <summary>
        /// Caches the returned list in recentDownloads; without ICS the call is not supported.
        /// </summary>
        public override async System.Threading.Tasks.Task<IList<DownloadJobResult>> GetRecentDownloads()
        {
            if (IsUsingIcs)
            {
                recentDownloads = await icsCommand.GetRecentDownloads();
                return recentDownloads;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Fetches the results of existing download jobs one after another and raises a single
        /// completion with the merged list.
        /// </summary>
        public override void ListMeasurements(IList<DownloadJob> jobs)
        {
            if (IsUsingIcs)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var measurements = new List<Measurement>();
                        int current = 0;
                        foreach (var job in jobs)
                        {
                            var url = icsCommand.GetDownloadResults(job).Result;
                            current++;
                            // Progress is raised before each job's data is fetched, e.g. the 2nd
                            // of 4 jobs reports 50.
                            InvokeDownloadProgress("Measurement", DownloadStatus.DataDownloading, (float)current / jobs.Count * 100f);
                            // "NODOWNLOAD" is the service's marker for a missing result; that job
                            // is logged and skipped while the rest continue.
                            if (url == "NODOWNLOAD")
                            {
                                Logger.Warning(LOGGER_CATEGORY_WARNING, "GetDownloadResult failed",
                                        "For file: " + job.ResultBlobName +
                                        ". Either not connected or blob and table entry missing or invalid.");
                            }
                            else
                            {
                                byte[] bytes;
                                using (var webClient = new System.Net.WebClient())
                                {
                                    bytes = webClient.DownloadData(url);
                                }
                                var mtpx = new ImportExport.MtpXFile("NoiseTools", new ImportExport.Zip.WindowsZipFactory());
                                using (var ms = new System.IO.MemoryStream(bytes, false))
                                {
                                    mtpx.Import(ms, ImportExport.MtpInfo.ImportMode.Complete);
                                }
                                foreach (var m in mtpx.Measurements)
                                {
                                    // A measurement already present according to
                                    // MeasurementComparer.BASIC is not added again, so overlapping
                                    // jobs do not produce duplicates.
                                    if (!measurements.Contains(m, MeasurementComparer.BASIC))
                                    {
                                        measurements.Add(m);
                                    }
                                }
                            }
                        }
                        InvokeDownloadCompleted("Measurement", true, measurements);
                    }
                    catch (AggregateException)
                    {
                        statusMessage = "Done";
                        InvokeDownloadCompleted("Measurement", false, null);
                    }
                });
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public override void GetCurrentMeasurement()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Downloads one batch of at most four overview files ending at order number mmn (or at the
        /// newest when mmn is -1), adds a calibration item and, when older orders remain, a
        /// "FakeMoreMeasurement" placeholder; any exception is logged and the items gathered so far
        /// are returned.
        /// </summary>
        private IList<Measurement> DownloadOverview(int mmn)
        {
            moreMeasNumber = mmn;
            var result = new List<Measurement>();

            statusMessage = "FetchingMeasurementList_";          //Default        
            InvokeDownloadProgress("Measurement", DownloadStatus.ProcessingStarted);

            try
            {
                // The settings arrive as a hex string and are parsed into named chunks; without a
                // "fat" chunk, sequence and both order bounds stay 0.
                var settings = GetSettings("setting");
                byte[] data = Converter.HexToBytes(settings);

                using (var setting = CreateSettingsStream(new System.IO.MemoryStream(data)))
                {
                    uint sequence = 0;
                    uint oldest = 0;
                    uint newest = 0;
                    if (setting.Chunks.ContainsKey("fat"))
                    {
                        var fat = (GFData.FatAChunk)setting.Chunks["fat"];
                        sequence = fat.FATSequenceInfo[5].NewestSequenceNb;
                        oldest = fat.FATSequenceInfo[5].OldestOrderNb;
                        newest = fat.FATSequenceInfo[5].NewestOrderNb;
                    }               
                    // Example: newest 10, oldest 1 gives start 6 and end 10; five orders exceed
                    // the limit, so start becomes 7 and orders 7 to 10 are fetched; then 10 - 4 >=
                    // 1, so moreMeasNumber becomes 6 for the next batch.
                    const int numberToDownload = 4;
                    if (moreMeasNumber == -1)
                    {
                        moreMeasNumber = (int)newest;
                    }
                    // The subtraction is done in int and clamped at 0 before the cast to uint, so
                    // a small order number cannot wrap around.
                    uint start = (uint)Math.Max(moreMeasNumber - numberToDownload, 0);
                    if (start < oldest) { start = oldest; }
                    uint end = (uint)(moreMeasNumber);
                    // The clamp to oldest can leave fewer than four orders; the batch is trimmed
                    // only when it holds more than four.
                    if ((end - start + 1) > numberToDownload) { start += 1; }
                    DownloadOverview(result, sequence, start, end);

                    // The calibration item is built from the "cal" chunk and added only when
                    // CheckCalibrationExists finds no matching one in the result.
                    if (setting.Chunks.ContainsKey("cal") && !IsInvictus)
                    {
                        var cal = (GFData.CalAChunk)setting.Chunks["cal"];
                        var m = new BasicMeasurement
                        {
                            TypeName = "Calibration"
                        };
                        m.Add(new BasicValue("Instrument", SerialNumber));
                        m.Add(new BasicValue("LastFactoryCal", cal.LastFactoryCalibration));
                        m.Add(new BasicValue("Time", cal.LastUserCalibration));
                        m.Add(new AcousticValue("Level", Math.Round((double)cal.expectedCalLevel, 2), "dB"));
                        m.Add(new AcousticValue("Offset", GainToOffset(cal.calGain), "dB"));
                        if (!CheckCalibrationExists(result, m))
                        {
                            result.Add(m);
                        }
                    }
                    // The placeholder is added only if another full step back stays at or above
                    // the oldest order number.
                    if (moreMeasNumber - numberToDownload >= oldest)
                    {
                        moreMeasNumber -= numberToDownload;
                        result.Add(new BasicMeasurement { TypeName = "FakeMoreMeasurement" });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
            return result;
        }

        #endregion

        #region GetWideOverview

        /// <summary>
        /// Downloads each "OVER" file from startOrder to endOrder inclusive into a
        /// per-serial-number cache folder and parses it into the list, pausing live and fast live
        /// data for the duration.
        /// </summary>
        private void DownloadOverview(List<Measurement> measurements, uint sequence, uint startOrder, uint endOrder)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated batches
            // reuse the same cache folder.
            string path = CachePath + SerialNumber + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(path);
            //Stop momentarily, otherwise it can be a problem when we go to display measurement info        
            bool hadLiveData = this.liveEnabled;
            bool hadFastLiveData = this.fastLiveEnabled;
            StopLiveData();
            StopFastLiveData();
            // A link failure during the downloads is passed on once live data is restarted.
            CommunicationException linkError = null;
            try
            {
                // count advances after every order, whether its download succeeded or not, so
                // progress reaches 100 at the end, e.g. the 2nd of 4 orders reports 50.
                int total = (int)(endOrder - startOrder + 1);
                int count = 0;
                for (uint i = startOrder; i <= endOrder; i++)
                {
                    //Download files
                    ProgressDelegate progress = (p =>
                    {
                        statusMessage = "FetchingMeasurementListPercent;" + Math.Round((count + p) / total * 100);
                        InvokeDownloadProgress("Measurement", DownloadStatus.DataDownloading, (count + p) / total * 100);
                    });
                    List<byte> fileContent;
                    // A transfer that does not end in FileTransferState.OK leaves that order out
                    // of the list without stopping the loop.
                    if (DownloadFile("OVER", sequence, i, out fileContent, progress, true, true) == FileTransferState.OK)
                    {
                        //Write to disk
                        string localPath = path + "Overview " + sequence + " " + i + ".dat";
                        byte[] arrayWithContent = new byte[fileContent.Count];
                        fileContent.CopyTo(arrayWithContent, 0);
                        System.IO.File.WriteAllBytes(localPath, arrayWithContent);
                        // Only the last, newest order gets its header restored, since it may still
                        // have been written to on the instrument.
                        if (i == endOrder)
                        {
                            //restore header for last in case is downloaded midway
                            GFData.GFWaveStream.RestoreHeader(localPath);
                        }
                        //Process
                        ProcessOverviewFile(measurements, localPath);
                    }
                    statusMessage = "FetchingMeasurementListPercent;" + Math.Round((float)++count / total * 100);
                    InvokeDownloadProgress("Measurement", DownloadStatus.DataDownloading, (float)count / total * 100f);
                }
            }
            catch (CommunicationException e)
            {
                linkError = e;
            }
            catch (System.IO.IOException ex)
            {
                // IO and argument errors are logged and end the loop early; the orders already
                // processed stay in the list.
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Overview");
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "DOWNLOAD BUG - Overview");
            }
            // After a CommunicationException live data is restarted too (StartLiveData throws if
            // the connection has already been lost), and the failure is then passed on.
            if (hadLiveData) { StartLiveData(this.currentLiveDataTypes); }
            // Live data is restarted with the types that were active before, and only if it was
            // running when the method began.
            if (hadFastLiveData) { StartFastLiveData(this.currentFastLiveDataTypes); }
            if (linkError != null) { throw linkError; }
        }

        #endregion
    }
}
