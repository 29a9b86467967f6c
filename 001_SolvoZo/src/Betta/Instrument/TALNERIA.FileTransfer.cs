/*
 * Runs the meter's file-transfer protocol over a text command connection. Each FILE OPEN, FIND,
 * RANGE, LAST, DOWNLOAD or UPLOAD request carries a new hex transaction counter, and the matching
 * Process* handler parses the reply, silently dropping any reply whose counter is stale. The
 * blocking callers, DownloadFile and UploadFile, set fileTransfer to InProgress, send a request
 * and spin in FileWait until a handler or the timeout path moves that shared state on. Transfers
 * then chain themselves: each verified block is stored in fileTransferBlockList and the next block
 * is requested or sent until EOF, the last block, a quick-quit length check or an error.
 * CleanupDownload resets the per-request fields and publishes the final state. The IInstrument
 * members are forwarded to the base class, and battery-level mapping and cache pruning sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.API;

namespace SolvoZo.Betta.Instrument
{
    internal partial class TALNERIA : SLM, IInstrument
    {
        #region Members

        /// <summary>
        /// Upper limit on how long BSY replies are tolerated. It is measured by
        /// fileTransferCommsBusy, which only the first send of a request restarts, so the 30
        /// seconds covers every resend of that request together.
        /// </summary>
        private static readonly TimeSpan FILEBUSY_TIMEOUT = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static counters, so they total across every TALNERIA instance rather than per meter.
        /// </summary>
        private static int fileTransferTimeoutCount = 0;
        private static int fileTransferErrorCount = 0;

        #endregion
        #region Events

        /// <summary>
        /// Explicit IInstrument implementations that forward to the base SLM members. Subscribing
        /// through the interface therefore adds to the same base event lists, and the properties
        /// return the base values unchanged.
        /// </summary>
        event EventHandler<LiveDataEventArgs> IInstrument.LiveDataReceived
        {
            add { base.LiveDataReceived += value; }
            remove { base.LiveDataReceived -= value; }
        }
        event EventHandler<DownloadProgressEventArgs> IInstrument.DownloadProgressChanged
        {
            add { base.DownloadProgressChanged += value; }
            remove { base.DownloadProgressChanged -= value; }
        }
        event EventHandler<DownloadCompletedEventArgs> IInstrument.DownloadCompleted
        {
            add { base.DownloadCompleted += value; }
            remove { base.DownloadCompleted -= value; }
        }
        event EventHandler IInstrument.Disconnected
        {
            add { base.Disconnected += value; }
            remove { base.Disconnected -= value; }
        }
        string IInstrument.InstrumentTypeName
        {
            get { return base.InstrumentTypeName; }
        }
        string IInstrument.ConnectionTypeName
        {
            get { return base.ConnectionTypeName; }
        }
        bool IInstrument.IsConnected
        {
            get { return base.IsConnected; }
        }
        IList<string> IInstrument.SupportedMeasurementTypes
        {
            get { return base.SupportedMeasurementTypes; }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Blocking download. It makes up to three attempts, and a new attempt starts only after
        /// one ends in Error. On OK it returns the concatenated blocks in data. On Error it throws
        /// a CommunicationException. For NotFound or SeqFix, and for OKBusy when isBusyOK is false,
        /// it returns that state with data left null.
        /// </summary>
        protected TALNERIA.FileTransferState DownloadFile(string type, uint sequenceNum, uint orderNum, out List<byte> data, ProgressDelegate progress, bool isBusyOK, bool liveAlreadyStopped)
        {
            // The live-data flags are captured before they are stopped, so the finally block can
            // restart only the streams that were running on entry.
            bool originalLiveEnabled = liveEnabled;
            bool originalFastLiveEnabled = fastLiveEnabled;
            // When the caller has already stopped live data, it also owns restarting it, which is
            // why the finally block checks the same flag.
            if (!liveAlreadyStopped)
            {
                StopLiveData();
                StopFastLiveData();
            }

            lastCommandTime = DateTime.Now;
            data = null;
            try
            { 
                for (int i = 0; i < 3; i++)
                {
                    // InProgress must be set before sending, because FileWait returns as soon as
                    // the state is anything else.
                    fileTransfer = FileTransferState.InProgress;
                    FileOpen(type, sequenceNum, orderNum);
                    FileWait();
                    // OKBusy comes from a RDY reply whose type is BUSY. With isBusyOK true it is
                    // treated as a normal open. With isBusyOK false the download phase is skipped
                    // and OKBusy is returned.
                    if (fileTransfer == FileTransferState.OKBusy && isBusyOK)
                        fileTransfer = FileTransferState.OK;
                    if (fileTransfer == FileTransferState.OK)
                    {
                        // The open handler leaves fileOpenType set, since it does not call
                        // CleanupDownload. That lets the block size and quick-quit choice below be
                        // based on the type the meter confirmed.
                        fileTransfer = FileTransferState.InProgress;
                        fileSupportsQuickQuit = GetFileQuickQuit(fileOpenType);
                        fileLength = 0;
                        fileProgress = progress;
                        // Only block 0 is requested here. ProcessFileDownload2 requests each
                        // following block itself, so one FileWait covers the whole file.
                        FileDownload(0, (uint)GetFileBlockSize(fileOpenType));
                        FileWait();
                    }
                    // NotFound, SeqFix, OK and OKBusy all end the retry loop; only Error tries
                    // again. FileOpen clears any partial blocks from the failed attempt.
                    if (fileTransfer != FileTransferState.Error)
                        break;
                }
                
                if (fileTransfer == FileTransferState.OK)
                {
                    // The blocks are copied under the lock in the order they were added, which is
                    // block-number order because each block is requested only after the previous
                    // one is stored.
                    data = new List<byte>();
                    if (fileTransferBlockList.Count > 0)
                    {
                        lock (fileTransferLock)
                        {
                            foreach (byte[] b in fileTransferBlockList)
                            {
                                data.AddRange(b);
                            }
                        }
                    }
                }
                else if (fileTransfer == FileTransferState.Error)
                {
                    // The exception is caught just below and wrapped, so an Error state always
                    // reaches the caller as a CommunicationException.
                    throw new Exception();
                }
                lock (fileTransferLock)
                {
                    // The list is emptied after copying, so the next transfer starts with no
                    // leftover blocks.
                    fileTransferBlockList.Clear();
                }
                return fileTransfer;
            }
            catch (Exception ex)
            {
                // Setting Error here also covers exceptions raised by the send or wait calls, not
                // only the explicit throw above.
                fileTransfer = FileTransferState.Error;
                throw new CommunicationException("error downloading file", ex);
            }
            finally
            {
                if (!liveAlreadyStopped)
                {
                    if (originalLiveEnabled)
                        StartLiveData(currentLiveDataTypes);
                    if (originalFastLiveEnabled)
                        StartFastLiveData(currentFastLiveDataTypes);
                }
            }
        }

        /// <summary>
        /// Blocking upload, accepted only for the "SETTING" type. Any other type throws
        /// NotImplementedException before the try block, so that exception is not wrapped.
        /// </summary>
        private FileTransferState UploadFile(string type, byte[] data)
        {
            if (type != "SETTING")
                throw new NotImplementedException();

            lastCommandTime = DateTime.Now;

            try
            {
                for (int i = 0; i < 3; i++)
                {
                    fileTransfer = FileTransferState.InProgress;
                    FileOpen(type, 0, 0);
                    FileWait();
                    if (fileTransfer == FileTransferState.OK)
                    {
                        lock (fileTransferLock)
                        {
                            fileTransferBlockList.Clear();
                        }
                        // SETTING falls to the default block size: 4096 when IsInvictus, otherwise
                        // 2048.
                        int blockSize = GetFileBlockSize(fileOpenType);
                        // Splits the data into full-size blocks. New arrays are zero-filled, so
                        // the last block is padded with zeros. For example, 5000 bytes with block
                        // size 2048 give blocks starting at 0, 2048 and 4096, and the third holds
                        // 904 data bytes followed by 1144 zeros.
                        for (int j = 0; j < data.Length;)
                        {
                            byte[] block = new byte[blockSize];
                            for (int k = 0; k < blockSize && j + k < data.Length; k++)
                            {
                                block[k] = data[j + k];
                            }
                            lock (fileTransferLock)
                            {
                                fileTransferBlockList.Add(block);
                            }
                            j += blockSize;
                        }

                        fileTransfer = FileTransferState.InProgress;
                        // Only block 0 is sent here. ProcessFileUpload sends each following block
                        // after the meter acknowledges the previous one.
                        FileUpload(0, (uint)blockSize);
                        FileWait();
                    }
                    if (fileTransfer != FileTransferState.Error)
                        break;
                }
                
                if (fileTransfer == FileTransferState.Error)
                {
                    throw new Exception();
                }
                lock (fileTransferLock)
                {
                    fileTransferBlockList.Clear();
                }
                return fileTransfer;
            }
            catch (Exception ex)
            {
                fileTransfer = FileTransferState.Error;
                throw new CommunicationException("error uploading file", ex);
            }
        }

        /// <summary>
        /// Sends the open request and records its arguments, so the reply can be checked against
        /// them and ResendFileOpen can repeat them. The format gives 8 uppercase hex digits per
        /// number and pads the type on the right to 12 characters. For example, counter 26 with
        /// type "SPL" becomes "0000001A" followed by "SPL" and nine spaces. A type longer than 12
        /// characters is not cut.
        /// </summary>
        private void FileOpen(string fileType, uint seqNo, uint ordNo)
        {
            // Each request gets a new counter value. Handlers ignore any reply that does not echo
            // the current value, so replies to superseded requests are dropped.
            fileTransactionCounter++;
            string command = String.Format("FILE OPEN{0:X8}{1,-12}{2:X8}{3:X8}\r\n", fileTransactionCounter, fileType, seqNo, ordNo);
            this.connection.Send(command);
            fileOpenType = fileType;
            fileOpenSeqNo = seqNo;
            fileOpenOrdNo = ordNo;
            // The error counter is reset and the busy stopwatch restarted per request. Together
            // they bound the ERR and BSY retries in ProcessFileOpen.
            fileTransferCommsError = 0;
            fileTransferCommsBusy.Restart();
            lock (fileTransferLock)
            {
                fileTransferBlockList.Clear();
            }
        }

        /// <summary>
        /// Like FileOpen, this only sends and records the request. A caller must set fileTransfer
        /// to InProgress first and then call FileWait to get the result and the found time,
        /// sequence and order fields. Unlike FileOpen, it leaves the block list alone.
        /// </summary>
        protected void FileFind(string fileType, uint time)
        {
            fileTransactionCounter++;
            string command = String.Format("FILE FIND{0:X8}{1,-12}{2:X8}\r\n", fileTransactionCounter, fileType, time);
            this.connection.Send(command);
            fileFindType = fileType;
            fileFindTime = time;
            // The found fields are zeroed so that old results are not read if this request fails.
            // ProcessFileFind fills them only on RDY.
            fileFindFoundTime = 0;
            fileFindSeqNo = 0;
            fileFindOrdNo = 0;
            fileTransferCommsError = 0;
            fileTransferCommsBusy.Restart();
        }

        /// <summary>
        /// Same pattern as FileFind, adding a stop time. ProcessFileRange compares both echoed
        /// times against the values recorded here.
        /// </summary>
        protected void FileRange(string fileType, uint time, uint stopTime)
        {
            fileTransactionCounter++;
            string command = String.Format("FILE RANGE{0:X8}{1,-12}{2:X8}{3:X8}\r\n",
                fileTransactionCounter, fileType, time, stopTime);
            this.connection.Send(command);
            fileRangeType = fileType;
            fileRangeTime = time;
            fileRangeStopTime = stopTime;
            fileRangeFoundTime = 0;
            fileRangeSeqNo = 0;
            fileRangeOrdNo = 0;
            fileTransferCommsError = 0;
            fileTransferCommsBusy.Restart();
        }

        /// <summary>
        /// Same pattern as FileFind, keyed by a sequence value. ProcessFileLast overwrites
        /// fileLastSeqNo and fileLastOrdNo from the reply.
        /// </summary>
        private void FileLast(string fileType, uint sequence)
        {
            fileTransactionCounter++;
            string command = String.Format("FILE LAST{0:X8}{1,-12}{2:X8}\r\n", fileTransactionCounter, fileType, sequence);
            this.connection.Send(command);
            fileLastType = fileType;
            fileLastSeqNo = sequence;
            fileLastOrdNo = 0;
            fileTransferCommsError = 0;
            fileTransferCommsBusy.Restart();
        }

        /// <summary>
        /// Requests one block and switches the connection to binary mode for the reply. The block
        /// number and size are kept because ProcessFileDownload2 checks the reply against them and
        /// ResendFileDownload reuses them.
        /// </summary>
        private void FileDownload(uint blockNumber, uint blockSize)
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            string command = string.Format("FILE DOWNLOAD{0:X8}{1:X8}{2:X8}\r\n", fileTransactionCounter, blockNumber, blockSize);
            this.connection.Send(command);
            fileTransferBlockNo = blockNumber;
            fileTransferBlockSize = blockSize;
            // Any partial reply left from an earlier request is dropped, so ProcessFileDownload1
            // collects only this reply.
            downloadBlock = "";
        }

        /// <summary>
        /// Sends the upload header, the raw block bytes and the closing "]\r\n" as three writes.
        /// The block is taken from fileTransferBlockList by number, so blockNumber must index a
        /// block that UploadFile has already built.
        /// </summary>
        private void FileUpload(uint blockNumber, uint blockSize)
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            string command = string.Format("FILE UPLOAD{0:X8}{1:X8}{2:X8}|[", fileTransactionCounter, blockNumber, blockSize);
            this.connection.Send(command);
            byte[] block;
            lock (fileTransferLock)
            {
                block = fileTransferBlockList[(int)blockNumber];
            }
            this.connection.Send(block);
            this.connection.Send("]\r\n");
            fileTransferBlockNo = blockNumber;
            fileTransferBlockSize = blockSize;
        }

        /// <summary>
        /// Repeats the last open with the same type, sequence and order but a new counter, so a
        /// late reply to the earlier attempt fails the counter check. The block list is cleared
        /// again.
        /// </summary>
        private void ResendFileOpen()
        {
            fileTransactionCounter++;
            string command = String.Format("FILE OPEN{0:X8}{1,-12}{2:X8}{3:X8}\r\n", fileTransactionCounter, fileOpenType, fileOpenSeqNo, fileOpenOrdNo);
            this.connection.Send(command);
            lock (fileTransferLock)
            {
                fileTransferBlockList.Clear();
            }
        }

        /// <summary>
        /// Repeats the recorded find with a new counter. The found fields are left as they are.
        /// </summary>
        private void ResendFileFind()
        {
            fileTransactionCounter++;
            string command = String.Format("FILE FIND{0:X8}{1,-12}{2:X8}\r\n",
                fileTransactionCounter, fileFindType, fileFindTime);
            this.connection.Send(command);
        }

        private void ResendFileRange()
        {
            fileTransactionCounter++;
            string command = String.Format("FILE RANGE{0:X8}{1,-12}{2:X8}{3:X8}\r\n",
                fileTransactionCounter, fileRangeType, fileRangeTime, fileRangeStopTime);
            this.connection.Send(command);
        }

        private void ResendFileLast()
        {
            fileTransactionCounter++;
            string command = String.Format("FILE LAST{0:X8}{1,-12}{2:X8}\r\n",
                fileTransactionCounter, fileLastType, fileLastSeqNo);
            this.connection.Send(command);
        }

        /// <summary>
        /// Asks for the same block again with a new counter and an emptied receive buffer. It is
        /// used for BSY replies and for the single timeout retry in FileWait.
        /// </summary>
        private void ResendFileDownload()
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            string command = string.Format("FILE DOWNLOAD{0:X8}{1:X8}{2:X8}\r\n",
                fileTransactionCounter, fileTransferBlockNo, fileTransferBlockSize);
            this.connection.Send(command);
            downloadBlock = "";
        }

        /// <summary>
        /// Sends the same block again under a new counter when the meter reports BSY.
        /// </summary>
        private void ResendFileUpload()
        {
            fileTransactionCounter++;
            connection.BinaryMode = true;
            string command = string.Format("FILE UPLOAD{0:X8}{1:X8}{2:X8}|[",
                fileTransactionCounter, fileTransferBlockNo, fileTransferBlockSize);
            this.connection.Send(command);
            byte[] block;
            lock (fileTransferLock)
            {
                block = fileTransferBlockList[(int)fileTransferBlockNo];
            }
            this.connection.Send(block);
            this.connection.Send("]\r\n");
        }

        /// <summary>
        /// Handles a reply to FILE OPEN. The first Substring drops the 9-character "FILE OPEN"
        /// prefix. Characters 1 to 8 must equal the current counter; otherwise the reply is
        /// ignored. After the second Substring, the status word starts the string.
        /// </summary>
        private void ProcessFileOpen(string data)
        {
            // Any reply, even a stale one, resets the FileWait silence timer.
            downloadWaitCounter = 0;
            data = data.Substring(9);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                // The RDY layout is: type in 12 characters at offset 4, then four 8-digit hex
                // fields at offsets 16, 24 and 32. The sequence and order fields are compared with
                // the request.
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                Convert.ToUInt32(data.Substring(16, 8), 16);
                uint seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                uint ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);
                fileTransferCommsBusy.Stop();

                bool isBusy = false;
                // A type or number mismatch is allowed in three cases. A BUSY type gives OKBusy. A
                // VOICE TAG answering a RECORD request is accepted as OK. A NO TAG answering a
                // RECORD request gives NotFound. Any other mismatch is an Error.
                if ((fileOpenType != type) || (fileOpenSeqNo != seqNo) || (fileOpenOrdNo != ordNo))
                {
                    if (type == "BUSY")
                        isBusy = true;
                    else if (fileOpenType == "RECORD" && type == "VOICE TAG")
                    {
                        // a voice tag in place of the record is accepted
                    }
                    else if (fileOpenType == "RECORD" && type == "NO TAG")
                    {
                        CleanupDownload(FileTransferState.NotFound);
                        return;
                    }
                    else
                    {
                        CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                // Success is published directly, without calling CleanupDownload, so the recorded
                // open fields stay set for the download phase that follows.
                fileTransfer = isBusy ? FileTransferState.OKBusy : FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                // Once 30 seconds have passed since the request was first sent, BSY replies are no
                // longer retried.
                if (fileTransferCommsBusy.Elapsed > FILEBUSY_TIMEOUT)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                // Resends at most about every 500 ms. If the previous BSY came more than 500 ms
                // ago, the resend is immediate; otherwise it is delayed. For example, BSY replies
                // at 1.2 s and 1.5 s are 300 ms apart, so the second resend goes out 500 ms later
                // on a task continuation.
                if ((fileTransferCommsBusy.Elapsed - fileTransferBusyPrevious).TotalMilliseconds > 500)
                    ResendFileOpen();
                else
                    Task.Delay(500).ContinueWith((x) => { ResendFileOpen(); });
                fileTransferBusyPrevious = fileTransferCommsBusy.Elapsed;
            }
            else if (data.StartsWith("SEQ"))
            {
                // SEQ ends the request with SeqFix, which DownloadFile returns to its caller
                // without retrying.
                CleanupDownload(FileTransferState.SeqFix);
            }
            else if (data.StartsWith("NEG"))
            {
                fileTransferCommsBusy.Stop();
                CleanupDownload(FileTransferState.NotFound);
            }
            else if (data.StartsWith("ERR"))
            {
                // The check comes before the increment, so six ERR replies are each resent and the
                // seventh ends in Error.
                if (fileTransferCommsError > 5)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                ResendFileOpen();
                fileTransferCommsError++;
            }
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Same reply handling as ProcessFileOpen, with two differences. A mismatch is checked
        /// against the type and the find time echoed at offset 40. A RECORD request answered with
        /// NO TAG falls through to OK, with the found fields filled. There is no SEQ branch, so a
        /// SEQ reply goes to the final else and becomes an Error.
        /// </summary>
        private void ProcessFileFind(string data)
        {
            downloadWaitCounter = 0;
            data = data.Substring(9);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                uint time = Convert.ToUInt32(data.Substring(16, 8), 16);
                uint seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                uint ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);
                uint findTime = Convert.ToUInt32(data.Substring(40, 8), 16);
                fileTransferCommsBusy.Stop();
                
                bool isBusy = false;
                if ((fileFindType != type) || (fileFindTime != findTime))
                {
                    if (type == "BUSY")
                        isBusy = true;
                    else if (fileFindType == "RECORD" && type == "VOICE TAG")
                    {
                        // a voice tag in place of the record is accepted
                    }
                    else if (fileFindType == "RECORD" && type == "NO TAG")
                    {
                    }
                    else
                    {
                        CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                // The meter's time, sequence and order values are stored for the caller of
                // FileFind to read after FileWait returns.
                fileFindFoundTime = time;
                fileFindSeqNo = seqNo;
                fileFindOrdNo = ordNo;
                fileTransfer = isBusy ? FileTransferState.OKBusy : FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                if (fileTransferCommsBusy.Elapsed > FILEBUSY_TIMEOUT)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                if ((fileTransferCommsBusy.Elapsed - fileTransferBusyPrevious).TotalMilliseconds > 500)
                    ResendFileFind();
                else
                    Task.Delay(500).ContinueWith((x) => { ResendFileFind(); });
                fileTransferBusyPrevious = fileTransferCommsBusy.Elapsed;
            }
            else if (data.StartsWith("NEG"))
            {
                fileTransferCommsBusy.Stop();
                CleanupDownload(FileTransferState.NotFound);
            }
            else if (data.StartsWith("ERR"))
            {
                if (fileTransferCommsError > 5)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                ResendFileFind();
                fileTransferCommsError++;
            }
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Same handling as ProcessFileFind, except that the prefix "FILE RANGE" is 10 characters,
        /// so the first Substring drops 10. The reply also echoes start and stop times at offsets
        /// 40 and 48, and both must match unless one of the mismatch cases applies.
        /// </summary>
        private void ProcessFileRange(string data)
        {
            downloadWaitCounter = 0;
            data = data.Substring(10);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                uint time = Convert.ToUInt32(data.Substring(16, 8), 16);
                uint seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                uint ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);
                uint rangeTime = Convert.ToUInt32(data.Substring(40, 8), 16);
                uint rangeStopTime = Convert.ToUInt32(data.Substring(48, 8), 16);
                fileTransferCommsBusy.Stop();

                bool isBusy = false;
                if ((fileRangeType != type) || (fileRangeTime != rangeTime) || (fileRangeStopTime != rangeStopTime))
                {
                    if (type == "BUSY")
                        isBusy = true;
                    else if (fileRangeType == "RECORD" && type == "VOICE TAG")
                    {
                        // a voice tag in place of the record is accepted
                    }
                    else if (fileRangeType == "RECORD" && type == "NO TAG")
                    {
                        // Unlike ProcessFileFind, a RECORD range answered with NO TAG ends as
                        // NotFound.
                        CleanupDownload(FileTransferState.NotFound);
                        return;
                    }
                    else
                    {
                        CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                fileRangeFoundTime = time;
                fileRangeSeqNo = seqNo;
                fileRangeOrdNo = ordNo;
                fileTransfer = isBusy ? FileTransferState.OKBusy : FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                if (fileTransferCommsBusy.Elapsed > FILEBUSY_TIMEOUT)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                if ((fileTransferCommsBusy.Elapsed - fileTransferBusyPrevious).TotalMilliseconds > 500)
                    ResendFileRange();
                else
                    Task.Delay(500).ContinueWith((x) => { ResendFileRange(); });
                fileTransferBusyPrevious = fileTransferCommsBusy.Elapsed;
            }
            else if (data.StartsWith("NEG"))
            {
                fileTransferCommsBusy.Stop();
                CleanupDownload(FileTransferState.NotFound);
            }
            else if (data.StartsWith("ERR"))
            {
                if (fileTransferCommsError > 5)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                ResendFileRange();
                fileTransferCommsError++;
            }
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Same handling as ProcessFileOpen for a FILE LAST reply. Only the type is compared. The
        /// sequence and order the meter returns replace the recorded ones for the caller to read.
        /// </summary>
        private void ProcessFileLast(string data)
        {
            downloadWaitCounter = 0;
            data = data.Substring(9);
            if (Convert.ToUInt32(data.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            data = data.Substring(9);
            if (data.StartsWith("RDY"))
            {
                string type = data.Substring(4, 12).Trim().ToUpperInvariant();
                uint code = Convert.ToUInt32(data.Substring(16, 8), 16);
                uint seqNo = Convert.ToUInt32(data.Substring(24, 8), 16);
                uint ordNo = Convert.ToUInt32(data.Substring(32, 8), 16);
                fileTransferCommsBusy.Stop();

                bool isBusy = false;
                if (fileLastType != type)
                {
                    if (type == "BUSY")
                        isBusy = true;
                    else if (fileLastType == "RECORD" && type == "VOICE TAG")
                    {
                        // a voice tag in place of the record is accepted
                    }
                    else if (fileLastType == "RECORD" && type == "NO TAG")
                    {
                        CleanupDownload(FileTransferState.NotFound);
                        return;
                    }
                    else
                    {
                        CleanupDownload(FileTransferState.Error);
                        return;
                    }
                }
                fileLastSeqNo = seqNo;
                fileLastOrdNo = ordNo;
                fileTransfer = isBusy ? FileTransferState.OKBusy : FileTransferState.OK;
            }
            else if (data.StartsWith("BSY"))
            {
                if (fileTransferCommsBusy.Elapsed > FILEBUSY_TIMEOUT)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                if ((fileTransferCommsBusy.Elapsed - fileTransferBusyPrevious).TotalMilliseconds > 500)
                    ResendFileLast();
                else
                    Task.Delay(500).ContinueWith((x) => { ResendFileLast(); });
                fileTransferBusyPrevious = fileTransferCommsBusy.Elapsed;
            }
            else if (data.StartsWith("SEQ"))
            {
                CleanupDownload(FileTransferState.SeqFix);
            }
            else if (data.StartsWith("NEG"))
            {
                fileTransferCommsBusy.Stop();
                CleanupDownload(FileTransferState.NotFound);
            }
            else if (data.StartsWith("ERR"))
            {
                if (fileTransferCommsError > 5)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                ResendFileLast();
                fileTransferCommsError++;
            }
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Collects a binary download reply, which may arrive in several pieces, in downloadBlock.
        /// Nothing is decided until the 52-character header is present: 13 for "FILE DOWNLOAD", 9
        /// for the counter field and 30 for the status and block fields. The counter is then
        /// checked.
        /// </summary>
        private void ProcessFileDownload1(string data)
        {
            downloadBlock += data;
            downloadWaitCounter = 0;
            if (downloadBlock.Length < 52)
                return;
            string temp = downloadBlock.Substring(13);
            if (Convert.ToUInt32(temp.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            temp = temp.Substring(9);
            if (temp.StartsWith("RDY"))
            {
                // Waits until the whole frame, header plus payload, has arrived. With block size
                // 16384 that is 16436 characters. Only that length is passed on, and any extra is
                // discarded when the buffer is reset.
                if (downloadBlock.Length >= fileTransferBlockSize + 52)
                {
                    this.ProcessFileDownload2(downloadBlock.Substring(0, (int)fileTransferBlockSize + 52));
                    // Clearing blockRetry after each good block gives every block its own single
                    // timeout retry in FileWait.
                    blockRetry = false;
                    downloadBlock = "";
                }
            }
            else if (temp.StartsWith("BSY"))
                ResendFileDownload();
            else if (temp.StartsWith("EOF"))
                CleanupDownload(FileTransferState.OK);
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Checks and stores one complete block, then requests the next. After the 22 prefix and
        /// counter characters come the status, the block number at 4, the size at 12, the checksum
        /// at 20 and the payload at 30. Each must match the request and the computed checksum, or
        /// the transfer ends in Error.
        /// </summary>
        private void ProcessFileDownload2(string data)
        {
            data = data.Substring(22);
            uint blockNo = Convert.ToUInt32(data.Substring(4, 8), 16);
            uint blockSize = Convert.ToUInt32(data.Substring(12, 8), 16);
            uint checksum = Convert.ToUInt32(data.Substring(20, 8), 16);
            if ((blockNo != fileTransferBlockNo) || (blockSize != fileTransferBlockSize))
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }
            byte[] block = Converter.StringToBytes(data.Substring(30, (int)fileTransferBlockSize));
            if (FileChecksum(block) != checksum)
            {
                CleanupDownload(FileTransferState.Error);
                return;
            }
            lock (fileTransferLock)
            {
                fileTransferBlockList.Add(block);
            }

            // early exit for faster file transfer
            if (fileSupportsQuickQuit)
            {
                // For the quick-quit types, the total file length is read once from the header
                // inside block 0, using the stream class for that type.
                if (blockNo == 0 && fileLength == 0)
                {
                    if (fileOpenType == "SPL")
                        fileLength = (uint)GFWaveStream.GetLength<SplStream>(new MemoryStream(block, false));
                    else if (fileOpenType == "LEQPEAK")
                        fileLength = (uint)GFWaveStream.GetLength<LeqPeakStream>(new MemoryStream(block, false));
                    else if (fileOpenType == "OCT")
                        fileLength = (uint)GFWaveStream.GetLength<OctaveStream>(new MemoryStream(block, false));
                    else if (fileOpenType == "RECORD")
                        fileLength = (uint)GFWaveStream.GetLength<GFWaveStream>(new MemoryStream(block, false));
                }

                // Stops as soon as the bytes received cover the file length, without waiting for
                // EOF. For example, with block size 16384 and length 40000, the totals after each
                // block are 16384, 32768 and then 49152, so the transfer ends OK after block 2.
                if (fileTransferBlockSize * (fileTransferBlockNo + 1) >= fileLength)
                {
                    CleanupDownload(FileTransferState.OK);
                    return;
                }
            }

            if (fileProgress != null)
            {
                // When no length is known, 32768 is used as a nominal total for the progress
                // fraction. Progress can then pass 1.0; for example, 2048-byte blocks reach 1.0 at
                // block 15 and exceed it after that.
                if (fileLength == 0)
                {
                    fileLength = 32768;
                }

                fileProgress.Invoke(((float)(fileTransferBlockSize * (fileTransferBlockNo + 1))) / ((float)fileLength));
            }

            // Requests the next block from here, so the download keeps going without the waiting
            // caller doing anything.
            FileDownload(fileTransferBlockNo + 1, fileTransferBlockSize);
        }

        /// <summary>
        /// Handles an upload acknowledgement. The Substring drops the 11-character "FILE UPLOAD"
        /// prefix. On RDY the meter echoes the block number, the size and a checksum, and the
        /// checksum must match the local copy of that block.
        /// </summary>
        private void ProcessFileUpload(string data)
        {
            downloadWaitCounter = 0;
            string temp = data.Substring(11);
            if (Convert.ToUInt32(temp.Substring(1, 8), 16) != fileTransactionCounter)
                return;
            temp = temp.Substring(9);
            if (temp.StartsWith("RDY"))
            {
                uint blockNo = Convert.ToUInt32(temp.Substring(4, 8), 16);
                uint blockSize = Convert.ToUInt32(temp.Substring(12, 8), 16);
                uint checksum = Convert.ToUInt32(temp.Substring(20, 8), 16);
                if ((blockNo != fileTransferBlockNo) || (blockSize != fileTransferBlockSize))
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }
                byte[] block;
                lock (fileTransferLock)
                {
                    block = fileTransferBlockList[(int)blockNo];
                }
                if (FileChecksum(block) != checksum)
                {
                    CleanupDownload(FileTransferState.Error);
                    return;
                }

                // The next block is sent only after the previous one is confirmed. Reaching the
                // end of the list ends the upload as OK.
                fileTransferBlockNo++;
                if (fileTransferBlockNo >= fileTransferBlockList.Count)
                {
                    this.CleanupDownload(FileTransferState.OK);
                    return;
                }
                FileUpload(fileTransferBlockNo, fileTransferBlockSize);
            }
            else if (temp.StartsWith("BSY"))
                ResendFileUpload();
            else if (temp.StartsWith("EOF"))
                CleanupDownload(FileTransferState.OK);
            else
                CleanupDownload(FileTransferState.Error);
        }

        /// <summary>
        /// Ends a request and resets every per-request field, so the next request starts clean.
        /// Blocks are discarded only on Error; on OK they stay for DownloadFile to collect. Setting
        /// fileTransfer is what releases FileWait. Binary mode is switched off after the state is
        /// set.
        /// </summary>
        protected virtual void CleanupDownload(FileTransferState state)
        {
            fileTransferCommsError = 0;
            fileTransferCommsBusy.Reset();
            fileTransferBusyPrevious = TimeSpan.Zero;
            fileOpenType = "";
            fileOpenSeqNo = 0;
            fileOpenOrdNo = 0;
            fileTransferBlockNo = 0;
            fileTransferBlockSize = 0;
            fileFindType = "";
            fileFindTime = 0;
            fileRangeType = "";
            fileRangeTime = 0;
            fileRangeStopTime = 0;
            fileLastType = "";
            fileLastSeqNo = 0;
            fileLastOrdNo = 0;
            downloadBlock = "";
            blockRetry = false;
            if (state == FileTransferState.Error && fileTransferBlockList != null)
            {
                lock (fileTransferLock)
                {
                    fileTransferBlockList.Clear();
                }
            }
            fileTransfer = state;
            connection.BinaryMode = false;
        }

        /// <summary>
        /// Block size per file type. The listed log and measurement types use 16384. Any other
        /// type, including SETTING, uses 4096 on an IsInvictus meter and 2048 otherwise. All of
        /// these are multiples of 4, as FileChecksum needs.
        /// </summary>
        private int GetFileBlockSize(string type)
        {
            switch (type)
            {
                case "LOG":
                    return 16384;
                case "OVER":
                    return 16384;
                case "EVENT":
                    return 16384;
                case "SPL":
                    return 16384;
                case "LEQPEAK":
                    return 16384;
                case "OCT":
                    return 16384;
                case "RECORD":
                    return 16384;
                default:
                    if (IsInvictus)
                        return (4096);
                    else
                        return 2048;
            }
        }

        /// <summary>
        /// Quick quit is enabled only for SPL, LEQPEAK, OCT and RECORD. These are exactly the types
        /// whose length ProcessFileDownload2 can read from block 0.
        /// </summary>
        private bool GetFileQuickQuit(string type)
        {
            switch (type)
            {
                case "LOG":
                    return false;
                case "OVER":
                    return false;
                case "EVENT":
                    return false;
                case "SPL":
                    return true;
                case "LEQPEAK":
                    return true;
                case "OCT":
                    return true;
                case "RECORD":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sums the data as 32-bit words in the machine's byte order, wrapping modulo 2^32. The
        /// length must be a multiple of 4; otherwise BitConverter.ToUInt32 throws at the final
        /// partial word.
        /// </summary>
        private static uint FileChecksum(byte[] data)
        {
            uint checksum = 0;
            for (int i = 0; i < data.Length; i += 4)
            {
                uint temp = BitConverter.ToUInt32(data, i);
                checksum += temp;
            }
            return checksum;
        }

        /// <summary>
        /// Blocks the calling thread until fileTransfer leaves InProgress, polling every 10 ms.
        /// Every reply handler resets downloadWaitCounter, so FILEWAIT_TIMEOUT measures silence
        /// from the meter rather than total transfer time. The loop ends only when a handler or the
        /// timeout branch below changes the state.
        /// </summary>
        protected void FileWait()
        {
            downloadWaitCounter = 0;
            while (fileTransfer == FileTransferState.InProgress)
            {
                Thread.Sleep(10);
                downloadWaitCounter += 10;
                if (downloadWaitCounter >= FILEWAIT_TIMEOUT)
                {
                    // The first silence during a block transfer re-requests the current download
                    // block. fileTransferBlockSize is set by FileDownload and FileUpload and
                    // zeroed by CleanupDownload. SETTING transfers and a second silence end the
                    // transfer in Error. Each outcome is counted in the static counters.
                    if (!blockRetry &&
                        fileTransferBlockSize > 0 &&
                        fileOpenType != "SETTING")
                    {
                        this.blockRetry = true;
                        downloadWaitCounter = 0;
                        ++fileTransferTimeoutCount;
                        ResendFileDownload();
                    }
                    else
                    {
                        ++fileTransferErrorCount;
                        CleanupDownload(FileTransferState.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes cached files in CachePath plus SerialNumber whose creation time is before
        /// midnight five days ago. For any time on day D, the cutoff is the start of day D minus 5.
        /// </summary>
        private void bw(object state)
        {
            try
            {
                var dir = CachePath + SerialNumber + Path.DirectorySeparatorChar;

                var cutOff = DateTime.Now.Date.AddDays(-5);

                foreach (var file in Directory.GetFiles(dir))
                {
                    // Errors are ignored per file, so one locked or protected file does not stop
                    // the rest from being deleted.
                    try
                    {
                        if (File.GetCreationTime(file) < cutOff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (ArgumentException) { }
                }
            }
            catch (Exception) //NOSONAR
            {
                //if the clean-up fails, it shouldn't crash
            }
        }
        #endregion

        /// <summary>
        /// Holds raw status readings from the meter. GetBatteryState turns them into a PowerStatus.
        /// </summary>
        internal class Info
        {
            public int vBatt;
            public int preampTemp;
            public int preampId;
            public int boardId;
            public int ldr;
            public int vIn;
            public int vExt;
            public int clock;
            /// <summary>
            /// Maps vBatt to a percentage with integer-division linear segments that meet at their
            /// boundaries: 30 at 4500, 75 at 5000 and 87 at 5200. For example, 5100 gives 75 +
            /// 1000/166 = 81. At 4000 or below the result is 0, and above 5600 it is 100.
            /// </summary>
            internal PowerStatus GetBatteryState()
            {
                int percentage = 0;
                if (vBatt > 5600)
                {
                    percentage = 100;
                }
                else if (vBatt > 5200)
                {
                    percentage = 87 + (((vBatt - 5200) * 10) / 310);
                }
                else if (vBatt > 5000)
                {
                    percentage = 75 + (((vBatt - 5000) * 10) / 166);
                }
                else if (vBatt > 4500)
                {
                    percentage = 30 + (((vBatt - 4500) * 10) / 111);
                }
                else if (vBatt > 4200)
                {
                    percentage = 10 + (((vBatt - 4200) * 10) / 150);
                }
                else if (vBatt > 4000)
                {
                    percentage = ((vBatt - 4000) * 10) / 200;
                }

                bool isCharging = false;
                bool isFull = false;
                // An input of 11000 or more counts as charging. Otherwise, an input above vBatt
                // counts as full, and anything lower is neither. The input value is divided by
                // 1000 when passed to PowerStatus.
                if (this.vIn >= 11000)
                {
                    isCharging = true;
                }
                else if (this.vIn > this.vBatt)
                {
                    isFull = true;
                }
                else
                {
                    isCharging = false;
                    isFull = false;
                }
                return new PowerStatus(false, isCharging, isFull, percentage, this.vIn / 1000.0f);
            }
        }

        internal partial class Info2
        {
            public int measCount;
            public float memoryFree;
            public float audioFree;
            public int modemSignalStrength;
            public int modemConnType;
            public float hdop;
            public double latitude;
            public double longitude;
            public bool? preampConnected;
            public bool? preampVertical;
            public bool? windshieldFitted;
            public bool? caseOpen;
        }
    }
}
