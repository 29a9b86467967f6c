/*
 * Copies or downloads time-history measurement files into a folder named after the instrument's
 * serial number under the cache path, then hands the file lists to ProcessTimeHistoryFiles. A
 * USB-MSD connection takes the first route: it scans the device drive's SPL, LEQ, PEAK, LEQPEAK
 * and OCT folders, groups the .dat files by measurement with FindSequences, counts them and copies
 * them. Any other connection reads per-measurement extra info to learn how many files of each kind
 * exist, pauses live data, and fetches SPL, LEQPEAK and OCT files one order at a time, writing
 * each to disk. Both routes keep each kind as a pair of lists matched by index: measurement
 * numbers, and the file paths for each. Both report progress against a counted total and poll
 * cancelDownload between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SolvoZo.Betta.Communication;
using ThreadState = System.Threading.ThreadState;

namespace SolvoZo.Betta.Instrument
{
	internal partial class TALNERIA : SLM, SolvoZo.API.IInstrument
	{
        #region Methods

        /// <summary>
        /// Download Timehistory files triggered by event
        /// </summary>
        /// <param name="measurementNumbers">TimeHistory file measurement ID's to be downloaded</param>
        /// <param name="getBasic">Should basic files be downloaded</param>
        /// <param name="getOctave">Should octave files be downloaded</param>
        private void DownloadTimeHistory(int[] measurementNumbers, bool getBasic, bool getOctave)
		{
		    // Cancelling before anything starts returns before the Started event, so listeners see
		    // no download at all.
		    if (this.cancelDownload)
            {
                return;
            }

            // The connection type string alone picks the route; any value other than "USB-MSD"
            // goes to the command route below.
            if (this.connection.Type == "USB-MSD")
			{
				statusMessage = "StartingDownload";
				// Started is raised once per route. Progress events follow, and then either a Done
				// status or an early return or exception.
				InvokeDownloadProgress("TimeHistory", DownloadStatus.Started);

				// get downloaded path (as this will be the USBMSD path on a CR180)
				string connectionPath = this.connection.ConnectionInfo.DeviceName;

				// basic files
				string splFilesPath = connectionPath + System.IO.Path.DirectorySeparatorChar + "SPL";
				// The four basic kinds live in sibling folders of the device drive root. A folder
				// that is missing simply leaves its lists null.
				string leqFilesPath = connectionPath + System.IO.Path.DirectorySeparatorChar + "LEQ";
				string peakFilesPath = connectionPath + System.IO.Path.DirectorySeparatorChar + "PEAK";
				string leqPeakFilesPath = connectionPath + System.IO.Path.DirectorySeparatorChar + "LEQPEAK";
			   
				//x files
				string octFilesPath = connectionPath + System.IO.Path.DirectorySeparatorChar + "OCT";

				// A null order or sequence list means that kind was not requested or its folder is
				// absent. Every later loop tests for null before using the pair.
				List<int> splFilesOrder = null;
                List<int> leqFilesOrder = null;
                List<int> peakFilesOrder = null;
                List<int> leqPeakFilesOrder = null;
                List<int> octFilesOrder = null;

                List<List<string>> splFilesSeq = null;
                List<List<string>> leqFilesSeq = null;
                List<List<string>> peakFilesSeq = null;
                List<List<string>> leqPeakFilesSeq = null;
                List<List<string>> octFilesSeq = null;

				// getBasic governs all four basic folders, and getOctave governs only the OCT
				// folder.
				if (getBasic)
				{
					if (Directory.Exists(splFilesPath))
					{
						// FindSequences fills an out list of measurement numbers that matches its
						// returned sequences by position. So splFilesOrder[k] is the measurement
						// whose files are splFilesSeq[k]. The later IndexOf lookups depend on that
						// pairing.
						splFilesSeq = FindSequences(Directory.GetFiles(splFilesPath, "*.dat"), out splFilesOrder, false);
					}
					if (Directory.Exists(leqFilesPath))
					{
						leqFilesSeq = FindSequences(Directory.GetFiles(leqFilesPath, "*.dat"), out leqFilesOrder, false);
					}
					if (Directory.Exists(peakFilesPath))
					{
						peakFilesSeq = FindSequences(Directory.GetFiles(peakFilesPath, "*.dat"), out peakFilesOrder, false);
					}
				    if (Directory.Exists(leqPeakFilesPath))
				    {
				        leqPeakFilesSeq = FindSequences(Directory.GetFiles(leqPeakFilesPath, "*.dat"), out leqPeakFilesOrder, false);
				    }
				}
			   
				if (getOctave && Directory.Exists(octFilesPath))
				{
					octFilesSeq = FindSequences(Directory.GetFiles(octFilesPath, "*.dat"), out octFilesOrder, false);
				}

				// Count all data files to copy (write).
				int measCount = 0;
				// This first pass only counts files, to give the progress denominator. For
				// example, if measurement 3 has 2 SPL files and 4 LEQPEAK files and there is no
				// OCT folder, measCount grows by 6.
				foreach (int measNo in measurementNumbers)
				{
				    if (splFilesOrder != null)
				    {
				        int indexOf = splFilesOrder.IndexOf(measNo);
				        if (indexOf >= 0)
				        {
				            measCount = measCount + splFilesSeq[indexOf].Count;
				        }
				    }

			        // When an LEQPEAK folder exists, LEQ and PEAK files are neither counted nor
			        // copied. The counting pass and the copy pass must apply the same precedence,
			        // or progress would not end at 100.
			        if (leqPeakFilesOrder != null)
			        {
			            int indexOf = leqPeakFilesOrder.IndexOf(measNo);
			            if (indexOf >= 0)
			            {
			                measCount = measCount + leqPeakFilesSeq[indexOf].Count;
			            }
			        }
			        else
			        {
			            if (leqFilesOrder != null)
			            {
			                int indexOf = leqFilesOrder.IndexOf(measNo);
			                if (indexOf >= 0)
			                {
			                    measCount = measCount + leqFilesSeq[indexOf].Count;
			                }
			            }
			            if (peakFilesOrder != null)
			            {
			                int indexOf = peakFilesOrder.IndexOf(measNo);
			                if (indexOf >= 0)
			                {
			                    measCount = measCount + peakFilesSeq[indexOf].Count;
			                }
			            }
			        }

				    if (octFilesOrder != null)
				    {
				        int indexOf = octFilesOrder.IndexOf(measNo);
				        if (indexOf >= 0)
				        {
				            measCount = measCount + octFilesSeq[indexOf].Count;
				        }
				    }
				}

				// progress counts files copied across all kinds and measurements, so the
				// percentage rises steadily through the whole download.
				int progress = 0;

                // the download folder in which all measurements for this download will be stored
                string saveDir = this.CachePath + this.SerialNumber + System.IO.Path.DirectorySeparatorChar;
                // create the sub directory(named to this serial number) at the cache path if it doesn't already exist
                try
                {
                    // CreateDirectory does nothing if the folder already exists. An
                    // ArgumentException for a bad path is logged as critical and rethrown, so the
                    // download stops after Started was raised and Done is never set.
                    Directory.CreateDirectory(saveDir);
                }
                catch (ArgumentException)
                {
                    SolvoZo.SMS.Error.Logger.Critical("InvalidPath", "InvalidPath", saveDir);
                    throw;
                }

                // copy files to the disk
                foreach (int measNo in measurementNumbers)
				{
				    // The copy pass walks measurements and kinds in the same order and with the
				    // same null and precedence checks as the counting pass.
				    if (splFilesOrder != null)
				    {
				        int indexOf = splFilesOrder.IndexOf(measNo);
				        if (indexOf >= 0 )
				        {
				            for (int i = 0; i < splFilesSeq[indexOf].Count; i++)
				            {
				                // copy file
				                string destFile = saveDir + System.IO.Path.GetFileName(splFilesSeq[indexOf][i]);
				                RetryCopy(splFilesSeq[indexOf][i], destFile);
				                // The sequence entry is replaced by the local destination path. As
				                // a result ProcessTimeHistoryFiles receives cached copies rather
				                // than paths on the device.
				                splFilesSeq[indexOf][i] = destFile;

				                // Cancelling returns at once: ProcessTimeHistoryFiles and the Done
				                // status are skipped, and files already copied stay in saveDir.
				                if (this.cancelDownload)
				                {
				                    return;
				                }
				                progress++;
                                // The status text is a key and a value joined by a semicolon. With
                                // progress 3 and measCount 12, the text ends in 25 and the event
                                // carries 25.0.
                                this.statusMessage = "DownloadingTimeHistoryPercent;" + (Math.Round((float)progress / measCount * 100));
                                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress, (float)progress / measCount * 100);
                            }
				        }
				        else
				        {
				            // This runs when the SPL folder had files but none for this
				            // measurement. It is only logged, and copying goes on with the other
				            // kinds.
				            SolvoZo.SMS.Error.Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing spl");
				        }
				    }

				    // The same LEQPEAK-over-LEQ/PEAK choice as in the counting pass decides which
				    // of the two copy branches runs.
				    if (leqPeakFilesOrder != null)
				    {
				        int indexOf = leqPeakFilesOrder.IndexOf(measNo);
				        if (indexOf >= 0)
				        {
				            for (int i = 0; i < leqPeakFilesSeq[indexOf].Count; i++)
				            {
				                // copy file
				                string destFile = saveDir + System.IO.Path.GetFileName(leqPeakFilesSeq[indexOf][i]);
				                RetryCopy(leqPeakFilesSeq[indexOf][i], destFile);
				                leqPeakFilesSeq[indexOf][i] = destFile;

				                if (this.cancelDownload)
				                {
				                    return;
				                }
				                progress++;
				                this.statusMessage = "DownloadingTimeHistoryPercent;" + (Math.Round((float)progress / measCount * 100));
				                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress, (float)progress / measCount * 100);
				            }
				        }
				        else
				        {
				            // A measurement with no LEQPEAK sequence is logged. LEQ and PEAK are
				            // not tried as a substitute for it.
				            SolvoZo.SMS.Error.Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing leqpeak");
				        }
				    }
				    else
				    {
				        if (leqFilesOrder != null)
				        {
				            int indexOf = leqFilesOrder.IndexOf(measNo);
				            if (indexOf >= 0)
				            {
				                for (int i = 0; i < leqFilesSeq[indexOf].Count; i++)
				                {
				                    // copy file
				                    string destFile = saveDir + System.IO.Path.GetFileName(leqFilesSeq[indexOf][i]);
				                    RetryCopy(leqFilesSeq[indexOf][i], destFile);
				                    leqFilesSeq[indexOf][i] = destFile;

				                    if (this.cancelDownload)
				                    {
				                        return;
				                    }
				                    progress++;
				                    this.statusMessage = "DownloadingTimeHistoryPercent;" + (Math.Round((float)progress / measCount * 100));
				                    InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress, (float)progress / measCount * 100);
				                }
				            }
				            else
				            {
				                SolvoZo.SMS.Error.Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing leq");
				            }
				        }
				        if (peakFilesOrder != null)
				        {
				            int indexOf = peakFilesOrder.IndexOf(measNo);
				            if (indexOf >= 0)
				            {
				                for (int i = 0; i < peakFilesSeq[indexOf].Count; i++)
				                {
				                    // copy file
				                    string destFile = saveDir + System.IO.Path.GetFileName(peakFilesSeq[indexOf][i]);
				                    RetryCopy(peakFilesSeq[indexOf][i], destFile);
				                    peakFilesSeq[indexOf][i] = destFile;

				                    if (this.cancelDownload)
				                    {
				                        return;
				                    }
				                    progress++;
				                    this.statusMessage = "DownloadingTimeHistoryPercent;" + (Math.Round((float)progress / measCount * 100));
				                    InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress, (float)progress / measCount * 100);
				                }
				            }
				            else
				            {
				                SolvoZo.SMS.Error.Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing peak");
				            }
				        }
				    }


				    // Octave files are copied after the basic kinds for each measurement, matching
				    // where they were counted.
				    if (octFilesOrder != null)
				    {
				        int indexOf = octFilesOrder.IndexOf(measNo);
				        if (indexOf >= 0)
				        {
				            for (int i = 0; i < octFilesSeq[indexOf].Count; i++)
				            {
				                // copy file
				                string destFile = saveDir + System.IO.Path.GetFileName(octFilesSeq[indexOf][i]);
				                RetryCopy(octFilesSeq[indexOf][i], destFile);
				                octFilesSeq[indexOf][i] = destFile;

				                if (this.cancelDownload)
				                {
				                    return;
				                }
				                progress++;
				                this.statusMessage = "DownloadingTimeHistoryPercent;" + (Math.Round((float)progress / measCount * 100));
				                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress, (float)progress / measCount * 100);
				            }
				        }
				        else
				        {
				            SolvoZo.SMS.Error.Logger.Information(LOGGER_CATEGORY_INFO, "Download Bug", "DOWNLOAD BUG: missing octaves");
				        }
				    }
				}

                // All ten lists are passed, including any left null, along with the counted total.
                // The copy pass has already rewritten the sequences to local paths.
                this.ProcessTimeHistoryFiles(measurementNumbers, measCount, splFilesOrder, splFilesSeq, leqPeakFilesOrder,
                    leqPeakFilesSeq, leqFilesOrder, leqFilesSeq, peakFilesOrder, peakFilesSeq,
                    octFilesOrder, octFilesSeq);

                // Done is set only when no cancellation or exception ended the method earlier.
                this.statusMessage = "Done";
				InvokeStatusChanged(this);
			}
			else
			{
				// Set status to StartingDownload.
				statusMessage = "StartingDownload";
				// The command route fills its own lists, which start empty rather than null. Only
				// the SPL, LEQPEAK and OCT kinds are fetched here.
				InvokeDownloadProgress("TimeHistory", DownloadStatus.Started);

                // Lists for command line method
                List<int> splFilesOrderCmd = new List<int>();
                // An order list and its sequence list are appended together, so they stay matched
                // by position for the IndexOf lookups later.
                List<int> leqPeakFilesOrderCmd = new List<int>();
                List<int> octFilesOrderCmd = new List<int>();
                List<List<string>> splFilesSeqCmd = new List<List<string>>();
                List<List<string>> leqPeakFilesSeqCmd = new List<List<string>>();
                List<List<string>> octFilesSeqCmd = new List<List<string>>();

                int measCount = 0;
                int progress = 0;
                // This is the same serial-number folder as the USB route, so both routes cache
                // into one location.
                string downloadSaveDir = this.CachePath + this.SerialNumber + System.IO.Path.DirectorySeparatorChar;
                // create the sub directory(named to this serial number) at the cache path if it doesn't already exist
                try
                {
                    Directory.CreateDirectory(downloadSaveDir);
                }
                catch (ArgumentException)
                {
                    SolvoZo.SMS.Error.Logger.Critical("InvalidPath", "InvalidPath", downloadSaveDir);
                    throw;
                }

                // get total number of measurements for the measurement numbers passed in (used for progress)
                // dictionaries are indexed by measurement number
                Dictionary<int, int> splIndexes = new Dictionary<int, int>();
                Dictionary<int, int> leqPeakIndexes = new Dictionary<int, int>();
                Dictionary<int, int> octIndexes = new Dictionary<int, int>();
                foreach (int measNo in measurementNumbers)
                {
                    // A measurement with no extra info is not counted and gets no dictionary
                    // entries. Each download loop below then skips it with its own warning.
                    if (!this.CurrentDownloadExtraInfo.ContainsKey(measNo))
                    {
                        SMS.Error.Logger.Warning(LOGGER_CATEGORY_WARNING, "Extra Info Not Found",
                            measNo.ToString());
                        continue;
                    }

                    int splIndex = 0;
                    int leqPeakIndex = 0;
                    int octIndex = 0;

                    // The extra info is semicolon separated. Entries starting with OS, OL or OO
                    // carry the highest order number for SPL, LEQPEAK or OCT, so n means files 0
                    // to n, which is n+1 files. For example, "OS2;OL0" adds 3 + 1 = 4 to measCount
                    // and leaves octIndex at 0. A non-numeric suffix makes Int32.Parse throw
                    // before live data is stopped.
                    string[] extraInfo = this.CurrentDownloadExtraInfo[measNo].Split(';');
                    foreach (string oInfo in extraInfo)
                    {
                        if (oInfo.StartsWith("OS"))
                        {
                            splIndex = Int32.Parse(oInfo.Substring(2));
                            measCount = measCount + splIndex + 1;
                        }
                        else if (oInfo.StartsWith("OL"))
                        {
                            leqPeakIndex = Int32.Parse(oInfo.Substring(2));
                            measCount = measCount + leqPeakIndex + 1;
                        }
                        else if (oInfo.StartsWith("OO"))
                        {
                            octIndex = Int32.Parse(oInfo.Substring(2));
                            measCount = measCount + octIndex + 1;
                        }
                    }

                    // add to dictionaries indexed with measurement number
                    splIndexes.Add(measNo, splIndex);
                    // A kind with no entry is still stored with index 0, so its loop still tries
                    // order 0. Because Dictionary.Add throws ArgumentException on an existing key,
                    // a measurement number repeated in measurementNumbers ends the method here.
                    leqPeakIndexes.Add(measNo,leqPeakIndex);
                    octIndexes.Add(measNo, octIndex);
                }

                // This callback is passed to each DownloadFile call. It adds p to the
                // completed-file count captured by the closure, so it always reads the current
                // value of progress. For example, progress 2, p 0.5 and measCount 5 give 50.
                TALNERIA.ProgressDelegate progressMethod = new TALNERIA.ProgressDelegate((float p) =>
                {
                    this.statusMessage = "DownloadingTimeHistoryPercent;" +
                                         Math.Round(((progress + p) / measCount) * 100);
                    InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress,
                        ((progress + p) / measCount) * 100);
                });

                // disable automatic live data during download so connection doesn't hang
                // will re-enable live data once finished
                bool oldLiveEnabled = this.liveEnabled;
                bool oldFastLiveEnabled = this.fastLiveEnabled;
                // Live and fast live data are stopped for the whole transfer. The saved flags
                // decide which of them is restarted after the octave section.
                this.StopLiveData();
                this.StopFastLiveData();

                // A link failure during the SPL downloads is passed on once live data is restarted.
                CommunicationException splError = null;

                #region NoOctaves
                // In this route getBasic covers SPL and LEQPEAK only; LEQ and PEAK are never
                // fetched.
                if (getBasic)
                {
                    // loop over measurement numbers in dictionary
                    try
                    {
                        // The try wraps the whole loop, so one CommunicationException abandons the
                        // remaining SPL measurements. It is kept in splError rather than thrown at
                        // once, so that live data can be restarted first.
                        foreach (int measNo in measurementNumbers)
                        {
                            if (!splIndexes.ContainsKey(measNo))
                            {
                                SMS.Error.Logger.Warning(LOGGER_CATEGORY_WARNING, "Max Order Number (SPL) Not Found",
                                    measNo.ToString());
                                continue;
                            }
                            List<string> splFiles = new List<string>();
                            bool getting = true;

                            // The cast to uint assumes measurement numbers are not negative; a
                            // negative one would wrap to a large value.
                            uint measToGet = (uint)measNo;
                            uint orderToGet = 0;

                            while (getting)
                            {
                                List<byte> splByteData;
                                // Any state other than OK ends the loop for this measurement
                                // without raising an error. Files fetched before that point are
                                // kept.
                                if (DownloadFile("SPL", measToGet, orderToGet, out splByteData, progressMethod, false, true) == FileTransferState.OK)
                                {
                                    // write to local disk
                                    string splFilename = downloadSaveDir + "SPL " + measToGet + " " + orderToGet + ".dat";
                                    // The received bytes are copied into an array because
                                    // File.WriteAllBytes takes a byte array. The file is named
                                    // "SPL <measurement> <order>.dat", and an existing file of
                                    // that name is overwritten.
                                    byte[] splData = new byte[splByteData.Count];
                                    splByteData.CopyTo(splData, 0);
                                    File.WriteAllBytes(splFilename, splData);

                                    splFiles.Add(splFilename);
                                    // Orders are fetched from 0 upward. With splIndexes[measNo] at
                                    // 2, orders 0, 1 and 2 are fetched, and after order 2
                                    // orderToGet becomes 3, which is greater than 2, so the loop
                                    // stops.
                                    orderToGet++;

                                    // stop if asked
                                    if (this.cancelDownload)
                                    {
                                        // This break leaves the while loop before the progress
                                        // update. The check after the loop then leaves the
                                        // measurement loop. Files of the interrupted measurement
                                        // stay on disk but are not added to the lists.
                                        break;
                                    }

                                    if (orderToGet > splIndexes[measNo])
                                    {
                                        getting = false;
                                    }
                                }
                                else
                                {
                                    // A failed transfer still counts as one step of progress
                                    // below, so progress can finish under 100 when files run
                                    // short.
                                    getting = false;
                                }

                                // progress
                                this.statusMessage = "DownloadingTimeHistoryPercent;" +
                                                     (Math.Round(((float)++progress / measCount) * 100));
                                // progress is incremented inline in the status line above, and
                                // this event reuses the new value.
                                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress,
                                    ((float)progress / measCount) * 100);
                            }

                            // stop if asked
                            if (this.cancelDownload)
                            {
                                // Cancelling does not return in this route. Each later section
                                // still starts, may fetch one file before it sees the flag, and
                                // processing and Done still follow.
                                break;
                            }

                            // Only measurements with at least one fetched file are recorded, so a
                            // lookup for a measurement that got nothing finds no index.
                            if (splFiles.Count > 0)
                            {
                                splFilesSeqCmd.Add(splFiles);
                                splFilesOrderCmd.Add((int)measToGet);
                            }
                        }
                    }
                    catch (CommunicationException e)
                    {
                        // Only the SPL error is kept. It is rethrown after live data restarts,
                        // which skips processing and the Done status.
                        splError = e;
                    }

                    // loop over measurement numbers in dictionary
                    try
                    {
                        // The LEQPEAK pass follows the SPL pattern, but a CommunicationException
                        // here is swallowed. It still ends the remaining LEQPEAK measurements, and
                        // the files fetched so far are kept.
                        foreach (int measNo in measurementNumbers)
                        {
                            if (!leqPeakIndexes.ContainsKey(measNo))
                            {
                                SMS.Error.Logger.Warning(LOGGER_CATEGORY_WARNING, "Max Order Number (LeqPeak) Not Found",
                                    measNo.ToString());
                                continue;
                            }
                            List<string> leqPeakFiles = new List<string>();
                            bool getting = true;

                            uint measToGet = (uint)measNo;
                            uint orderToGet = 0;

                            while (getting)
                            {
                                List<byte> leqPeakByteData;
                                if (DownloadFile("LEQPEAK", measToGet, orderToGet, out leqPeakByteData, progressMethod, false, true) == FileTransferState.OK)
                                {
                                    // write to local disk
                                    string leqPeakFilename = downloadSaveDir + "LEQPEAK " + measToGet + " " + orderToGet + ".dat";
                                    byte[] leqPeakData = new byte[leqPeakByteData.Count];
                                    leqPeakByteData.CopyTo(leqPeakData, 0);
                                    File.WriteAllBytes(leqPeakFilename, leqPeakData);

                                    leqPeakFiles.Add(leqPeakFilename);
                                    orderToGet++;

                                    // stop if asked
                                    if (this.cancelDownload)
                                    {
                                        break;
                                    }

                                    // leqPeakIndexes holds the OL value, so OL0 means only order 0
                                    // is fetched.
                                    if (orderToGet > leqPeakIndexes[measNo])
                                    {
                                        getting = false;
                                    }
                                }
                                else
                                {
                                    getting = false;
                                }

                                // progress
                              
                                this.statusMessage = "DownloadingTimeHistoryPercent;" +
                                                     (Math.Round(((float)++progress / measCount) * 100));
                                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress,
                                    ((float)progress / measCount) * 100);
                            }

                            // stop if asked
                            if (this.cancelDownload)
                            {
                                break;
                            }

                            if (leqPeakFiles.Count > 0)
                            {
                                leqPeakFilesSeqCmd.Add(leqPeakFiles);
                                leqPeakFilesOrderCmd.Add((int)measToGet);
                            }
                        }
                    }
                    catch (CommunicationException)
                    {
                        // will be thrown of have an SLM.  Ignore
                    }
                }
                #endregion

                #region Octaves
                // Octave files are fetched only after every basic file, so one measurement's kinds
                // are not downloaded side by side.
                if (getOctave)
                {
                    // loop over measurement numbers in dictionary
                    try
                    {
                        foreach (int measNo in measurementNumbers)
                        {
                            if (!octIndexes.ContainsKey(measNo))
                            {
                                SMS.Error.Logger.Warning(LOGGER_CATEGORY_WARNING, "Max Order Number (Octave) Not Found",
                                    measNo.ToString());
                                continue;
                            }
                            List<string> octFiles = new List<string>();
                            bool getting = true;

                            uint measToGet = (uint)measNo;
                            uint orderToGet = 0;

                            while (getting)
                            {
                                List<byte> octByteData;
                                if (DownloadFile("OCT", measToGet, orderToGet, out octByteData, progressMethod, false, true) ==
                                    FileTransferState.OK)
                                {
                                    // write to local disk
                                    string octFilename = downloadSaveDir + "OCT " + measToGet + " " + orderToGet + ".dat";
                                    byte[] octData = new byte[octByteData.Count];
                                    octByteData.CopyTo(octData, 0);
                                    File.WriteAllBytes(octFilename, octData);

                                    octFiles.Add(octFilename);
                                    orderToGet++;

                                    // stop if asked
                                    if (this.cancelDownload)
                                    {
                                        break;
                                    }

                                    // octIndexes holds the OO value. It defaults to 0, so one OCT
                                    // file is attempted even when the extra info has no OO entry.
                                    if (orderToGet > octIndexes[measNo])
                                    {
                                        getting = false;
                                    }
                                }
                                else
                                {
                                    getting = false;
                                }

                                // progress

                                this.statusMessage = "DownloadingTimeHistoryPercent;" +
                                                     (Math.Round(((float)++progress / measCount) * 100));
                                InvokeDownloadProgress("TimeHistory", DownloadStatus.Progress,
                                    ((float)progress / measCount) * 100);
                            }

                            // stop if asked
                            if (this.cancelDownload)
                            {
                                break;
                            }

                            // An octave pass cut short by a swallowed exception records only the
                            // measurements it finished.
                            if (octFiles.Count > 0)
                            {
                                octFilesSeqCmd.Add(octFiles);
                                octFilesOrderCmd.Add((int)measToGet);
                            }
                        }
                    }
                    catch (CommunicationException)
                    {
                        // will be thrown of have an SLM.  Ignore
                    }
                }
                #endregion

                // restart Live Data (if it was running)
                try
                {
                    // Only streams that were running before the download are restarted, using the
                    // data types stored at that time. A CommunicationException during the restart
                    // is ignored.
                    if (oldLiveEnabled)
                    {
                        this.StartLiveData(this.currentLiveDataTypes);
                    }
                    if (oldFastLiveEnabled)
                    {
                        this.StartFastLiveData(this.currentFastLiveDataTypes);
                    }
                }
                catch (CommunicationException)
                {
                    // will be thrown of have an SLM.  Ignore
                }

                // The SPL failure surfaces only now, after live data is back. LEQPEAK and octave
                // files fetched after that failure are left on disk unprocessed.
                if (splError != null)
                {
                    throw splError;
                }

                // The command route passes the number of files actually fetched, not measCount,
                // which was the number expected from the extra info.
                int totalFiles = 0;
                // calculate number of files to download
                foreach (int measNo in measurementNumbers)
                {
                    // These lookups use the matched Cmd lists, so measurements that were skipped
                    // or got no files add nothing.
                    int indexOf = splFilesOrderCmd.IndexOf(measNo);
                    if (indexOf >= 0)
                    {
                        totalFiles = totalFiles + splFilesSeqCmd[indexOf].Count;
                    }

                    indexOf = leqPeakFilesOrderCmd.IndexOf(measNo);
                    if (indexOf >= 0)
                    {
                        totalFiles = totalFiles + leqPeakFilesSeqCmd[indexOf].Count;
                    }

                    indexOf = octFilesOrderCmd.IndexOf(measNo);
                    if (indexOf >= 0)
                    {
                        // The LEQ and PEAK slots of the ProcessTimeHistoryFiles call below receive
                        // null, because this route fetches only the combined LEQPEAK kind.
                        totalFiles = totalFiles + octFilesSeqCmd[indexOf].Count;
                    }
                }

                // process all files downloaded
                this.ProcessTimeHistoryFiles(measurementNumbers, totalFiles, splFilesOrderCmd, splFilesSeqCmd, leqPeakFilesOrderCmd,
                    leqPeakFilesSeqCmd, null, null, null, null, octFilesOrderCmd, octFilesSeqCmd);

                // Done is reached here even after a cancellation, unlike in the USB route.
                this.statusMessage = "Done";
                InvokeStatusChanged(this);
            }
		}
		#endregion
	}
}
