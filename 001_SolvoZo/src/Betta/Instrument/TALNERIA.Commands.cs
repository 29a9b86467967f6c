/*
 * Implements the standard instrument commands for TALNERIA devices by sending each request down
 * one of three paths: the ICS command object when IsUsingIcs is set, files on the device's drive
 * when the connection type is "USB-MSD", or the remote file-transfer calls (FileFind, FileRange,
 * FileOpen, each followed by FileWait) for other links. The file-transfer calls share the
 * fileTransfer state and the fileFindSeqNo, fileFindOrdNo and fileRangeSeqNo results, so every
 * step sets fileTransfer to InProgress, issues one call, waits, then reads the result before the
 * next call. GetMeasurements does its work on thread-pool items and reports back through the
 * download progress, completion and status events, with isBusy and statusMessage as shared state.
 * Settings bytes cached in settingsData feed both the factory calibration date and the microphone
 * details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.API;
using SolvoZo.Ics.Hubs;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.SMS.Error;
using FileAccess = System.IO.FileAccess;

namespace SolvoZo.Betta.Instrument
{
	// base class for TALNERIA instruments
	partial class TALNERIA : SLM, SolvoZo.API.IInstrument
	{
		/// <summary>
		/// Asks the instrument to reboot, then drops the link through IdleDisconnect after a
		/// one-second pause; it is the one check here that throws before anything is sent.
		/// </summary>
		public override void Restart()
		{
			if (!IsConnected)
			{
				throw new CommunicationException("Instrument not connected.");
			}

			// Over ICS a failed restart surfaces as an AggregateException, which is swallowed so
			// the idle disconnect below still runs.
			if(IsUsingIcs)
			{
				try
				{
					icsCommand.Restart();
				}
				catch (AggregateException agg)
				{
				}
			}
			else
			{
				// USB connection - stop connection (some instruments can't accept commands while connected via USB)
				try
				{
					// On a USB drive the command is written through the settings file; Nova units
					// need their own stream type for this, the others use SettingsStream, and any
					// failure is ignored so the REBOOT line is still tried.
					if (connection.Type == "USB-MSD")
					{
						if (this is Nova)
							NovaSettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 5);
						else
							SettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 5);
					}
				}
				catch (Exception)
				{
				}

				// send command for remote instruments
				try
				{
					// The CR LF ending is part of the text command; a send failure is ignored, as
					// the instrument may already be going down.
					connection.Send("REBOOT\r\n");
				}
				catch (Exception)
				{
				}
			}

			// wait a bit
			Thread.Sleep(1000);

			// begin idle disconnect
			IdleDisconnect();
		}

		// instrument compatibility check
		public override bool Compatible(string response)
		{
			// Always reports no match, so no response string makes this class claim a device.
			return false;
		}

		// implement standard instrument commands
		public override string GetSettings(string name)
		{
			// Cast into FileOptions so the settings file is read without Windows file caching,
			// giving the bytes now on the device rather than an older cached copy.
			const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;
			// Stays empty for any name not handled below and when a CommunicationException is
			// caught, so callers get "" rather than an exception on those failures.
			string settings = "";

			try
			{
				if (name == "setting")
				{
					if (IsUsingIcs)
					{
						try
						{
							// Result blocks until the ICS call ends; a failure disconnects the
							// instrument and throws, and the outer catch turns that into an empty
							// return.
							settings = Converter.BytesToHex(icsCommand.GetSettings().Result);
						}
						catch (AggregateException agg)
						{
							ErrorDisconnect();
							throw new CommunicationException("Instrument not connected.");
						}
					}
					else
					{
						// Recorded before any transfer so the idle-disconnect logic sees the link
						// as in use.
						lastCommandTime = DateTime.Now;
						if (connection.Type == "USB-MSD")
						{
							try
							{
								// Reads the whole settings file in one buffer sized from the file
								// length and returns it as hex text.
								using (FileStream f = new FileStream(connection.ConnectionInfo.DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FILE_FLAG_NO_BUFFERING))
								{
									byte[] data = new byte[f.Length];
									f.Read(data, 0, data.Length);
									settings = Converter.BytesToHex(data.ToArray());
								}
							}
							catch (IOException e)
							{
								// Both file errors are wrapped as CommunicationException, which
								// the outer catch turns into an empty result.
								throw new CommunicationException("error opening file", e);
							}
							catch (UnauthorizedAccessException e)
							{
								throw new CommunicationException("error opening file", e);
							}
						}
						else if (connection.Type == "RS232")
						{
							// normal terminal operation, need to extract file over RS232
							throw new InvalidOperationException("Settings file retrieval not supported on RS232");
						}
						else
						{
							// remote ethernet or GSM file access
							List<byte> data;
							// Other links pull the file named SETTING from the start; any state
							// but OK gives an empty string.
							if (DownloadFile("SETTING", 0, 0, out data, null, false, false) == FileTransferState.OK)
							{
								settings = Converter.BytesToHex(data.ToArray());
							}
							else
							{
								settings = "";
							}
						}
					}
				}
				else if (name == "leqt1displayname")
				{
					// The display names come from the moving-average object and stay empty if none
					// has been created.
					if (movingAverage != null)
					{
						settings = movingAverage.LeqT1DisplayName;
					}
				}
				else if (name == "leqt2displayname")
				{
					if (movingAverage != null)
					{
						settings = movingAverage.LeqT2DisplayName;
					}
				}
				else if(name == "LastFactoryCalibration")
				{
					// extract last calibration date from settings file
					if(IsUsingIcs)
					{
						try
						{
							// The ICS path returns the calibration date directly, formatted with
							// the current culture's short date pattern.
							settings = icsCommand.GetLastFactoryCalibration().Result.ToShortDateString();
						}
						catch(AggregateException agg)
						{
							ErrorDisconnect();
							throw new CommunicationException("Instrument not connected.");
						}
					}
					else
					{
						// Settings bytes are fetched once and kept in settingsData, which
						// MicrophoneDetails also reads; later calls parse the cached copy and do
						// not re-read the device.
						if(settingsData == null || settingsData.Length == 0)
							settingsData = Converter.HexToBytes(GetSettings("setting"));
						try
						{
							// The stream is read-only over the cached bytes; the date is filled in
							// only when a "cal" chunk exists, and an IOException while parsing
							// leaves the result empty.
							using(SettingsStream s = CreateSettingsStream(new MemoryStream(settingsData, false)))
							{
								if(s.Chunks.ContainsKey("cal"))
								{
									settings = (s.Chunks["cal"] as CalAChunk).LastFactoryCalibration.ToShortDateString();
								}
							}
						}
						catch(IOException) {}
					}
				}
			}
			catch (CommunicationException)
			{
			}
			return settings;
		}
		/// <summary>
		/// Writes the whole settings file from a hex string; only the name "setting" does anything,
		/// and a CommunicationException is swallowed so the caller gets no error.
		/// </summary>
		public override void SetSettings(string name, string settings)
		{

			try
			{
				if (name == "setting")
				{
					// While assistNowData is set the write is skipped entirely.
					if (assistNowData != null)
						return;

					if (IsUsingIcs)
					{
						try
						{

							// Wait blocks until the ICS write completes; on failure the instrument
							// is disconnected and the thrown exception is caught below.
							icsCommand.SetSettings(Converter.HexToBytes(settings)).Wait();
						}
						catch (AggregateException agg)
						{
							ErrorDisconnect();
							throw new CommunicationException("Instrument not connected.");
						}
					}
					else
					{
						lastCommandTime = DateTime.Now;
						if (connection.Type == "USB-MSD")
						{
							// On a USB drive the decoded bytes are written straight into the
							// settings file on the device.
							using (FileStream f = File.OpenWrite(connection.ConnectionInfo.DeviceName + "setting"))
							{
								byte[] data = Converter.HexToBytes(settings);
								f.Write(data, 0, data.Length);
							}
						}
						else
						{
							// The live and fast-live flags are saved first because StopLiveData
							// and StopFastLiveData below change them; after the upload each stream
							// is restarted only if it was on, using the data types it had.
							bool live = liveEnabled;
							bool fastlive = fastLiveEnabled;

							StopLiveData();
							StopFastLiveData();

							UploadFile("SETTING", Converter.HexToBytes(settings));

							if (live)
								StartLiveData(currentLiveDataTypes);
							if (fastlive)
								StartFastLiveData(currentFastLiveDataTypes);
						}
					}
				}
			}
			catch (CommunicationException)
			{
			}
		}

		/// <summary>
		/// Handles named extra commands that have no standard method; each branch ignores its own
		/// errors, and the method always returns null.
		/// </summary>
		public override object CustomCommand(string name, params object[] arg)
		{

			if (name == "ResetAutoStart")
			{
				// USB Mass Storage connection
				try
				{
					// Only the USB drive route sends this command; other connection types do
					// nothing.
					if (connection.Type == "USB-MSD")
					{
						if (this is Nova)
							NovaSettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 6);
						else
							SettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 6);
					}
				}
				catch (Exception)
				{
				}
			}
			else if (name == "CopyPartitionToFactory")
			{
				// USB Mass Storage connection
				try
				{
					if (connection.Type == "USB-MSD")
					{
						// The two-second pauses on either side of the command give the device time
						// before and after it; the settings file is then read, so this order is
						// kept.
						Thread.Sleep(2000);
						if (this is Nova)
							NovaSettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 35);
						else
							SettingsStream.Command(connection.ConnectionInfo.DeviceName + "setting", 35);
						Thread.Sleep(2000);

						// Copies the partition sizes from the sys chunk of the settings file into
						// the sys chunk of the factory file, opened for writing, and stores the
						// chunk back through the Chunks indexer.
						using (SettingsStream setting = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", System.IO.FileAccess.Read))
						{
							using (SettingsStream factory = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "factory", System.IO.FileAccess.ReadWrite))
							{
								ushort[] src = (setting.Chunks["sys"] as SysCChunk).fsPartitionSize;
								SysCChunk dest = factory.Chunks["sys"] as SysCChunk;
								dest.fsPartitionSize = src;
								factory.Chunks["sys"] = dest;
							}
						}
						// A further pause after both streams are closed, before the command
						// returns.
						Thread.Sleep(1000);
					}
				}
				catch (Exception)
				{
				}
			}
			else if (name == "UbloxModuleEnabled")
			{
				// read capability information to maybe remove UBLOX GPS property
				GetCapabilities();
				// get updated GPS information
				UpdateGPSData();
			}


			return null;
		}

		/// <summary>
		/// Fixes the serial settings at 115200 baud, 8 data bits, no parity, one stop bit and
		/// XON/XOFF flow control; the passed object is changed in place and returned.
		/// </summary>
		public override SolvoZo.Betta.Communication.ConnectionInfo CustomiseConnectionInfo(SolvoZo.Betta.Communication.ConnectionInfo info)
		{
			info.BaudRate = 115200;
			info.Parity = System.IO.Ports.Parity.None;
			info.DataBits = 8;
			info.StopBits = System.IO.Ports.StopBits.One;
			info.Handshake = System.IO.Ports.Handshake.XOnXOff;
			return info;
		}

		/// <summary>
		/// Starts a background download of one data type for a time window. Range, busy and
		/// unknown-type errors are thrown at once; everything else is reported later through the
		/// download and status events.
		/// </summary>
		public override void GetMeasurements(DateTime from, DateTime to, string type)
		{
			// The window is later turned into whole seconds since the Unix epoch and cast to uint,
			// so both ends must lie between the epoch and a bound that still fits in 32 unsigned
			// bits.
			if (from < new DateTime(1970, 1, 1) || from > new DateTime(2106, 1, 1))
			{
				throw new ArgumentOutOfRangeException("from");
			}
			else if (to < new DateTime(1970, 1, 1) || to > new DateTime(2106, 1, 1))
			{
				throw new ArgumentOutOfRangeException("to");
			}
			if (IsBusy)
			{
				throw new BusyException();
			}

			// make sure from < to
			if (from > to)
			{
				// A reversed window is swapped; an empty one is widened by one second, so 10:00:00
				// to 10:00:00 becomes 10:00:00 to 10:00:01.
				DateTime temp = from;
				from = to;
				to = temp;
			}
			else if (from == to)
			{
				to = to.AddSeconds(1);
			}

			lastCommandTime = DateTime.Now;

			if (type == "Measurement")
			{
				// USB Mass Storage connection
				if (connection.Type == "USB-MSD")
				{
					// isBusy is set inside the work item, once it starts, and cleared when it
					// ends.
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "FetchingMeasurementList_";
						InvokeDownloadProgress("Measurement", DownloadStatus.OK);
						isBusy = true;
						List<Measurement> measurements = new List<Measurement>();
						// Only calibration, calibration-extra, measurement and weather records are
						// kept; other types are skipped.
						foreach (BasicMeasurement m in ProcessDirectory(connection.ConnectionInfo.DeviceName))
						{
							if (m.TypeName == "Calibration" || m.TypeName == "CalibrationExtra")
							{
								DateTime t = (DateTime)m.Get<BasicValue>("Time").Value;
								// A calibration is a single instant, so it is kept when its time
								// falls inside the window, both ends included.
								if (t >= from && t <= to)
								{
									measurements.Add(m);
								}
							}
							else if (m.TypeName == "Measurement" || m.TypeName == "Weather")
							{
								DateTime start = (DateTime)m.Get<BasicValue>("StartTime").Value;
								DateTime end = (DateTime)m.Get<BasicValue>("EndTime").Value;
								// A measurement is kept if its span overlaps the window at all:
								// for a window 10:00–11:00, a run from 09:30 to 10:15 passes
								// because it starts before 11:00 and ends after 10:00.
								if (start <= to && end >= from)
								{
									measurements.Add(m);
								}
							}
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeDownloadCompleted(type, true, measurements);
					});
				}
				// all other connection types
				else
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "FetchingMeasurementList_";
						InvokeDownloadProgress("Measurement", DownloadStatus.OK);
						isBusy = true;
						uint start = 0, end = 0;
						uint records = 0;
						try
						{
							fileTransfer = FileTransferState.InProgress;
							// The first search uses the window end; its ordinal becomes the record
							// count and its sequence number the newest record to fetch.
							FileFind("OVER", (uint)(to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.OKBusy)
							{
								records = fileFindOrdNo;
								end = fileFindSeqNo;
							}
							else
							{
								isBusy = false;
								statusMessage = "ErrorDownloadingMeasurements";
								InvokeDownloadCompleted(type, false, null);
								return;
							}

							fileTransfer = FileTransferState.InProgress;
							// The second search uses the window start; if it fails, start stays 0
							// and the download still goes ahead.
							FileFind("OVER", (uint)(from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.OKBusy)
							{
								start = fileFindOrdNo;
							}
						}
						catch (CommunicationException)
						{
						}
						// A zero end, from a failed or interrupted search, ends the request with a
						// failed completion event.
						if (end == 0)
						{
							isBusy = false;
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}

						try
						{
							List<Measurement> measurements = new List<Measurement>();
							// The end sequence, start ordinal and record count from the two
							// searches are passed on; the list is filled by DownloadOverview and
							// handed to the completion event.
							DownloadOverview(measurements, end, start, records);
							isBusy = false;
							statusMessage = "Done";
							InvokeDownloadCompleted(type, true, measurements);
						}
						catch (CommunicationException)
						{
							isBusy = false;
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
						}
					});
				}
			}
			else if (type == "TimeHistory")
			{
				// USB Mass Storage connection
				if (connection.Type == "USB-MSD")
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingTimeHistoryDownload";
						InvokeDownloadProgress("TimeHistory", DownloadStatus.OK);
						isBusy = true;
						DateTime startTime, endTime;
						// Time history files sit in the SPL folder on the drive; if it is missing,
						// list stays null, nothing is downloaded and only the status event fires.
						string directory = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "SPL";
						List<int> list = null;
						List<List<string>> sequences = null;
						if (Directory.Exists(directory))
						{
							// FindSequences groups the data files by sequence and returns, through
							// list, the sequence number matching each group at the same index.
							sequences = FindSequences(Directory.GetFiles(directory, "*.dat"), out list);
						}
						if (list != null)
						{
							List<int> selected = new List<int>();
							for (int i = 0; i < sequences.Count; i++)
							{
								// The last file of each group holds the sequence header whose
								// start time and duration in seconds give its span.
								using (SplStream s = new SplStream(sequences[i][sequences[i].Count - 1], FileAccess.Read))
								{
									startTime = s.Sequence.StartTime;
									endTime = s.Sequence.StartTime.AddSeconds(s.Sequence.duration);
									// The same overlap test as for measurements: the span must
									// start no later than the window end and end no earlier than
									// its start.
									if (startTime <= to && endTime >= from)
									{
										selected.Add(list[i]);
									}
								}
							}
							if (selected.Count > 0)
							{
								// Selected sequences go to DownloadTimeHistory; with none selected
								// a failed completion is reported instead.
								DownloadTimeHistory(selected.ToArray(), true, false);
							}
							else
							{
								InvokeDownloadCompleted(type, false, null);
							}
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeStatusChanged(this);
					});
				}
				// remote ethernet or GSM file access
				else
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingTimeHistoryDownload";
						InvokeDownloadProgress("TimeHistory", DownloadStatus.OK);
						isBusy = true;
						List<int> list = new List<int>();
						int sequenceStart = 0, sequenceEnd = 0;
						try
						{
							fileTransfer = FileTransferState.InProgress;
							// A search that returns OKBusy yields the next sequence number, so one
							// is subtracted; any other state leaves the value at 0.
							FileFind("SPL", (uint)(from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK)
							{
								sequenceStart = (int)fileFindSeqNo;
							}
							else if (fileTransfer == FileTransferState.OKBusy)
							{
								sequenceStart = (int)fileFindSeqNo - 1;
							}

							fileTransfer = FileTransferState.InProgress;
							FileFind("SPL", (uint)(to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK)
							{
								sequenceEnd = (int)fileFindSeqNo;
							}
							else if (fileTransfer == FileTransferState.OKBusy)
							{
								sequenceEnd = (int)fileFindSeqNo - 1;
							}
						}
						catch (CommunicationException)
						{
						}
						// A zero bound means a search failed, and the request ends with a logged
						// error and a failed completion.
						if (sequenceStart == 0 || sequenceEnd == 0)
						{
							isBusy = false;
							Logger.Critical(LOGGER_CATEGORY_ERROR, "Failed to find sequences", string.Format("SPL start {0}, end {1}", sequenceStart, sequenceEnd));
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}

						try
						{
							Dictionary<int, int[]> heights = new Dictionary<int, int[]>();
							// Each sequence is probed by opening its parts in order until the
							// state is neither OK nor SeqFix.
							for (int i = sequenceStart; i <= sequenceEnd; i++)
							{
								uint j = 0;
								do
								{
									fileTransfer = FileTransferState.InProgress;
									FileOpen("SPL", (uint)i, j);
									FileWait();
									j++;
								}
								while (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.SeqFix);
								// The count of parts that opened is j - 2: with parts 0, 1 and 2
								// opening and part 3 failing, j ends at 4 and 2 is stored. If part
								// 0 fails, -1 is stored.
								heights.Add(i, new int[] { (int)(j) - 2, 0 });
							}
							for (int i = sequenceStart; i <= sequenceEnd; i++)
							{
								uint j = 0;
								do
								{
									fileTransfer = FileTransferState.InProgress;
									FileOpen("LEQPEAK", (uint)i, j);
									FileWait();
									j++;
								}
								while (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.SeqFix);
								// The same probe over the LEQPEAK files fills the second slot of
								// each sequence's entry.
								heights[i][1] = (int)(j) - 2;
							}

							CurrentDownloadExtraInfo.Clear();
							foreach (KeyValuePair<int, int[]> kv in heights)
							{
								list.Add(kv.Key);
								// Each sequence gets text of the form "OS" count, ";OL" count, for
								// example "OS2;OL5", stored in CurrentDownloadExtraInfo under its
								// sequence number before DownloadTimeHistory is called.
								var extraInfo = string.Concat("OS", kv.Value[0], ";OL", kv.Value[1]);
								CurrentDownloadExtraInfo.Add(kv.Key, extraInfo);
							}

							// The two flags passed here are the reverse of those in the
							// third-octave path.
							DownloadTimeHistory(list.ToArray(), true, false);
						}
						catch (CommunicationException)
						{
							isBusy = false;
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeStatusChanged(this);
					});
				}

			}
			else if (type == "ThirdOctave")
			{
				// USB Mass Storage connection
				if (connection.Type == "USB-MSD")
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingTimeHistoryDownload";
						InvokeDownloadProgress("TimeHistory", DownloadStatus.OK);
						isBusy = true;
						// Third-octave files are read from the OCT folder; progress is reported
						// under the "TimeHistory" name.
						string directory = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "OCT";
						List<int> list = null;
						List<List<string>> sequences = null;
						if (Directory.Exists(directory))
						{
							sequences = FindSequences(Directory.GetFiles(directory, "*.dat"), out list);
						}
						if (list != null)
						{
							List<int> selected = new List<int>();
							for (int i = 0; i < sequences.Count; i++)
							{
								using (OctaveStream s = new OctaveStream(sequences[i][sequences[i].Count - 1], FileAccess.Read))
								{
									// Unlike the SPL paths, a sequence is kept only if its start
									// time lies strictly between the window ends; its duration is
									// not used.
									if (s.Sequence.StartTime > from && s.Sequence.StartTime < to)
									{
										selected.Add(list[i]);
									}
								}
							}
							if (selected.Count > 0)
							{
								DownloadTimeHistory(selected.ToArray(), false, true);
							}
							else
							{
								InvokeDownloadCompleted(type, false, null);
							}
						}
						statusMessage = "Done";
						InvokeStatusChanged(this);
						// In this path isBusy is cleared after the status event rather than before
						// it.
						isBusy = false;
					});
				}
				// remote ethernet or GSM file access
				else
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingTimeHistoryDownload";
						InvokeDownloadProgress("TimeHistory", DownloadStatus.OK);
						isBusy = true;
						List<int> list = new List<int>();
						int sequenceStart = 0, sequenceEnd = 0;
						try
						{
							fileTransfer = FileTransferState.InProgress;
							// The same search-and-adjust steps as the SPL path, run against the
							// OCT files.
							FileFind("OCT", (uint)(from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK)
							{
								sequenceStart = (int)fileFindSeqNo;
							}
							else if (fileTransfer == FileTransferState.OKBusy)
							{
								sequenceStart = (int)fileFindSeqNo - 1;
							}

							fileTransfer = FileTransferState.InProgress;
							FileFind("OCT", (uint)(to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
							FileWait();
							if (fileTransfer == FileTransferState.OK)
							{
								sequenceEnd = (int)fileFindSeqNo;
							}
							else if (fileTransfer == FileTransferState.OKBusy)
							{
								sequenceEnd = (int)fileFindSeqNo - 1;
							}
						}
						catch (CommunicationException)
						{
						}
						if (sequenceStart == 0 || sequenceEnd == 0)
						{
							isBusy = false;
							Logger.Critical(LOGGER_CATEGORY_ERROR, "Failed to find sequences", string.Format("OCT start {0}, end {1}", sequenceStart, sequenceEnd));
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}

						try
						{
							CurrentDownloadExtraInfo.Clear();

							for (int i = sequenceStart; i <= sequenceEnd; i++)
							{
								list.Add(i);
								uint j = 0;
								do
								{
									fileTransfer = FileTransferState.InProgress;
									FileOpen("OCT", (uint)i, j);
									FileWait();
									j++;
								}
								while (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.SeqFix);

								// The part count is found by the same j - 2 probe and stored as
								// "OO" followed by the count.
								var extraInfo = string.Concat("OO", ((int)j - 2).ToString());
								CurrentDownloadExtraInfo.Add(i, extraInfo);
							}
							DownloadTimeHistory(list.ToArray(), false, true);
						}
						catch (CommunicationException)
						{
							isBusy = false;
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeStatusChanged(this);
					});
				}
			}
			else if (type == "Audio")
			{
				// USB Mass Storage connection
				if (connection.Type == "USB-MSD")
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingAudioDownload";
						InvokeDownloadProgress("Audio", DownloadStatus.OK);
						isBusy = true;
						DateTime startTime, endTime;
						// Audio on the drive is chosen by the start time and duration of the SPL
						// sequences, with the same overlap test as time history.
						string directory = connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "SPL";
						List<int> list = null;
						List<List<string>> sequences = null;
						if (Directory.Exists(directory))
						{
							sequences = FindSequences(Directory.GetFiles(directory, "*.dat"), out list);
						}
						if (list != null)
						{
							List<int> selected = new List<int>();
							for (int i = 0; i < sequences.Count; i++)
							{
								using (SplStream s = new SplStream(sequences[i][sequences[i].Count - 1], FileAccess.Read))
								{
									startTime = s.Sequence.StartTime;
									endTime = s.Sequence.StartTime.AddSeconds(s.Sequence.duration);
									if (startTime <= to && endTime >= from)
									{
										selected.Add(list[i]);
									}
								}
							}
							if (selected.Count > 0)
							{
								DownloadAudio(selected.ToArray());
							}
							else
							{
								InvokeDownloadCompleted(type, false, null);
							}
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeStatusChanged(this);
					});
				}
				// remote ethernet or GSM file access
				else
				{
					ThreadPool.QueueUserWorkItem((state) =>
					{
						statusMessage = "PreparingAudioDownload";
						InvokeDownloadProgress("Audio", DownloadStatus.OK);
						isBusy = true;
						List<int> list = new List<int>();
						int sequenceStart = 0, sequenceEnd = 0;
						try
						{
							fileTransfer = FileTransferState.InProgress;
							// Firmware from the version checked here supports FileRange; older
							// units fall back to two FileFind searches.
							if (FirmwareVersion >= new Version(3, 0, 2128)) // New GF firmware contains FileRange command for downloading sequences
							{
								uint start = (uint)(from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
								uint end = (uint)(to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
								// Truncation to whole seconds can make both ends equal, for
								// example 10:00:00.3 and 10:00:00.8, so the end is moved one
								// second later to keep a non-empty range.
								if (start == end)
								{
									end += 1;
								}
								FileRange("RECORD", start, end);
								FileWait();
                                if (fileTransfer == FileTransferState.OK)
								{
									sequenceStart = (int)fileRangeSeqNo;
								}
								
								fileTransfer = FileTransferState.InProgress;
								// The same range is asked again with the ends swapped, and that
								// reply gives the last sequence number.
								FileRange("RECORD", end, start);
								FileWait();
                                if (fileTransfer == FileTransferState.OK)
								{
									sequenceEnd = (int)fileRangeSeqNo;
								}
							}
							else
							{
								// The older search has no OKBusy adjustment; only OK sets a
								// sequence number.
								FileFind("RECORD", (uint)(from.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
								FileWait();
                                if (fileTransfer == FileTransferState.OK)
								{
									sequenceStart = (int)fileFindSeqNo;
								}

								fileTransfer = FileTransferState.InProgress;
								FileFind("RECORD", (uint)(to.Subtract(new DateTime(1970, 1, 1)).TotalSeconds));
								FileWait();
                                if (fileTransfer == FileTransferState.OK)
								{
									sequenceEnd = (int)fileFindSeqNo;
								}
							}
						}
						catch (CommunicationException)
						{
						}
						// If either bound is still 0 the request ends with a failed completion
						// event.
						if (sequenceStart == 0 || sequenceEnd == 0)
						{
							isBusy = false;
							statusMessage = "ErrorDownloadingMeasurements";
							InvokeDownloadCompleted(type, false, null);
							return;
						}

						try
						{
							CurrentDownloadExtraInfo.Clear();

							for (int i = sequenceStart; i <= sequenceEnd; i++)
							{
								uint j = 0;
								do
								{
									fileTransfer = FileTransferState.InProgress;
									FileOpen("RECORD", (uint)i, j);
									FileWait();
									j++;
								}
								while (fileTransfer == FileTransferState.OK || fileTransfer == FileTransferState.SeqFix);

								// A sequence whose first RECORD part did not open gives a size of
								// -1 and is left out of both the list and the extra information.
								int size = ((int)j - 2);
								if (size >= 0)
								{
									list.Add(i);
									var extraInfo = string.Concat("OW", size.ToString());
									CurrentDownloadExtraInfo.Add(i, extraInfo);
								}	
							}
							// A CommunicationException while probing or downloading is swallowed
							// here, so the item still ends with the Done status and no failed
							// completion.
							DownloadAudio(list.ToArray());
						}
						catch (CommunicationException)
						{
						}
						isBusy = false;
						statusMessage = "Done";
						InvokeStatusChanged(this);
					});
				}
			}
			else
			{
				// Thrown at once for an unknown type, before any work is queued.
				throw new ArgumentException("Measurement type not supported");
			}
		}

		public override void GetPreviousMeasurement(string[] MeasurementValues)
		{

		}
		public override string StatusMessage
		{
			// Holds the text last set by the download work items, such as "Done" or
			// "ErrorDownloadingMeasurements".
			get { return statusMessage; }
		}
		public override string DefaultLiveDataType
		{
			get
			{
				// LAeq is preferred when the instrument lists it among its live data types;
				// otherwise LAF is used.
				if (supportedLiveData.Contains("LAeq"))
					return "LAeq";
				else
					return "LAF";
			}
		}
		public override IList<AcousticValue> LiveData
		{
			get
			{
				// Over ICS the values are kept in the livedata field; otherwise they come from
				// liveDataParser.
				if(IsUsingIcs)
				{
					return livedata;
				}
				else
				{
					return liveDataParser.Data;
				}
			}
		}
		public override IList<AcousticValue> FastLiveData
		{
			get
			{
				// Over ICS the fast values have their own fastLivedata list; otherwise they are
				// read from liveDataParser.
				if(IsUsingIcs)
				{
					return fastLivedata;
				}
				else
				{
					return liveDataParser.Data;
				}
			}
		}

		public override int UniqueIdentifier
		{
			// The identifier is only stored here and is assigned from outside.
			get { return instrumentDatabaseID; }
			set { instrumentDatabaseID = value; }
		}

		public override Tuple<string, string> MicrophoneDetails
		{
			get
			{
				try
				{
					// Shares the settingsData cache with the calibration date lookup and loads it
					// from the device only when it is empty.
					if (settingsData == null || settingsData.Length == 0)
					settingsData = Converter.HexToBytes(GetSettings("setting"));

					using (SettingsStream s = CreateSettingsStream(new MemoryStream(settingsData, false)))
					{
						if (s.Chunks.ContainsKey("sys"))
						{
							// Serial and type are read from the sys chunk; a missing chunk or any
							// error while reading gives a pair of empty strings.
							var sys = (s.Chunks["sys"] as SysAChunk);
							string serial = sys.micSerial;
							string type = sys.micType;
							return new Tuple<string, string>(serial, type);
						}
					}
				}
				catch (Exception)
				{
				}
				return new Tuple<string, string>("", "");
			}
		}
	}
}
