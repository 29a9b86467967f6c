/*
 * Reports an instrument's identity, settings-derived details, peripheral and storage status, and
 * measurement state, and runs the connection watchdog. Each value comes from one of three sources,
 * chosen per call: an ICS command object, the instrument's info replies when firmware is newer
 * than 2.4, or the "setting" file and data folders on a USB-MSD drive. The settings bytes are
 * cached in settingsData and shared by the preamplifier and calibration properties. lastLocation,
 * isRecording and audioRecording are filled on demand and reused. GetConfiguration runs the
 * connect sequence (identify, validate model, load capabilities, cache) and must finish before
 * most other members give meaningful results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.NetworkInformation;

using SolvoZo.API;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Ics.Data;
using SolvoZo.Ics.Hubs;
using System.Reflection;

namespace SolvoZo.Betta.Instrument
{
	partial class TALNERIA : SLM, IInstrument
	{
		protected override void CleanUp()
		{
		}

		public override Tuple<String, String> PreamplifierDetails
		{
			get
			{
				try
				{
					// The settings bytes are fetched as hex text only while the cache is null or
					// empty, so later reads here and in LastUserCalibration reuse the same bytes.
					if (settingsData == null || settingsData.Length == 0)
					{
						settingsData = SolvoZo.Betta.Extra.Converter.HexToBytes( GetSettings("setting"));
					}

					// Any failure, such as a bad hex string, a missing "sys" chunk or a failed
					// cast, falls through to the empty pair at the end instead of throwing.
					using (var settings = CreateSettingsStream(new MemoryStream(settingsData, false)))
					{
						if (settings.Chunks.ContainsKey("sys"))
						{
							SysAChunk sys = (SysAChunk)settings.Chunks["sys"];

							string sn = sys.preampSerial;
							string model = sys.preampType;

							return new Tuple<String, String>( sn ,  model);
						}
					}
				}
				catch (Exception) {}

				return new Tuple<String, String>("", "");
			}
		}

		public override Tuple<String, String> LastUserCalibration
		{
			get
			{
				try
				{
					if (settingsData == null || settingsData.Length == 0)
					{
						settingsData = SolvoZo.Betta.Extra.Converter.HexToBytes(GetSettings("setting"));
					}

					using (var settings = CreateSettingsStream(new MemoryStream(settingsData, false)))
					{
						if (settings.Chunks.ContainsKey("cal"))
						{
							CalAChunk cal = (CalAChunk)settings.Chunks["cal"];

							// A date of 1970 means the instrument has the default Unix epoch
							// value, so it is shown as blank.
							string strDate = cal.LastUserCalibration.ToShortDateString();
							if (cal.LastUserCalibration.Year == 1970)
							{
								//Defaut is unix date of 0 time - Display as blank.
								strDate ="";
							}

							// Only the B revision of the calibration chunk carries a gain. The
							// converted offset is shown with two decimals, so an offset of 0.5
							// reads "0.50 dB"; older chunks give an empty gain string.
							if (cal is CalBChunk)
							{
								CalBChunk calB = (CalBChunk)cal;
								string strGain = GainToOffset(calB.calGain).ToString("0.00") + " dB";
								return new Tuple<String, String>(strDate, strGain);
							}
                            return new Tuple<String, String>(strDate, "");
						}
					}
				}
				catch (Exception) { }

				return new Tuple<String, String>("", "");
			}
		}

		/// <summary>
		/// The description's first line wins, cut at the first CR or LF, so "Site A\r\nNotes" gives
		/// "Site A". Without a description, Acoustics shows the serial alone and other systems show
		/// "serial, model".
		/// </summary>
		public override string Name
		{
			get
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}

				if (description != null && description.Length > 0)
				{
					return description.Split('\n', '\r')[0];
				}

				if (CurrentNoiseSystem == NoiseSystem.Acoustics)
				{
					return this.SerialNumber;
				}

				return this.SerialNumber + ", " + this.ModelNumber;
			}
		}

		/// <summary>
		/// subType is returned even when disconnected; the connection check applies only to the
		/// fallback to type.
		/// </summary>
		public override string ModelNumber
		{
			get
			{
				if (subType == null)
				{
					if (!IsConnected)
					{
						throw new CommunicationException("Instrument not connected.");
					}

					return type;
				}
				return subType;
			}
		}

		/// <summary>
		/// A missing serial gives an empty string while connected and throws when disconnected; a
		/// known serial is always trimmed.
		/// </summary>
		public override string SerialNumber
		{
			get
			{
				if (serialNumber == null)
				{
					if (!IsConnected)
					{
						throw new CommunicationException("Instrument not connected.");
					}

					return "";
				}

				return serialNumber.Trim();
			}
		}

		/// <summary>
		/// An unknown version is reported as 0.0, so every "newer than 2.4" check elsewhere fails
		/// and the older-firmware paths are taken.
		/// </summary>
		public override Version FirmwareVersion
		{
			get
			{
				if (firmwareVersion == null)
				{
					return new Version();
				}

				return firmwareVersion;
			}
		}

		/// <summary>
		/// Read straight from the drive's setting file, so it is only meaningful over USB-MSD.
		/// Other transports, a missing "gui" chunk or any read error give false.
		/// </summary>
		public override bool FirstRun
		{
			get
			{
				try
				{
					if (connection.Type == "USB-MSD")
					{
						using (var settings = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", System.IO.FileAccess.Read))
						{
							if (settings.Chunks.ContainsKey("gui"))
							{
								GuiBChunk gui = settings.Chunks["gui"] as GuiBChunk;
								if (gui != null)
								{
									return gui.FirstRun;
								}
							}
						}
					}
				}
				catch (Exception) {}

				return false;
			}
		}

		/// <summary>
		/// The location is fetched once and then served from lastLocation until something else
		/// overwrites it, as GetPeripheralStatus does on a GPS fix. Firmware 2.4 or older without
		/// ICS keeps the empty default position.
		/// </summary>
		public override GpsPosition Location
		{
			get
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}
				if (lastLocation == null)
				{
					lastLocation = new GpsPosition();
					if (IsUsingIcs)
					{
						try
						{
							// The ICS call runs on a pool thread and is waited on. A failed task
							// surfaces as AggregateException, which drops the connection and is
							// rethrown as a not-connected error.
							Task.Run(() => lastLocation = icsCommand.GetLocation().Result).Wait();
						}
						catch (AggregateException)
						{
							this.ErrorDisconnect();
							throw new CommunicationException("Instrument not connected.");
						}
					}
					else if (FirmwareVersion > new Version(2, 4))
					{
						GetInfo2();

						if (instrumentInfo2 != null)
						{
							GpsStatus gps = instrumentInfo2.GetGPSState();
							if (gps.IsSupported)
							{
								lastLocation = gps.Location;
							}
						}
					}
				}
				return lastLocation;
			}
		}

		/// <summary>
		/// Compares the instrument's minimum tool version with only the Revision part of the
		/// running assembly's version; for example, a minimum of 120 against revision 115 gives
		/// true. Other transports and read errors give false.
		/// </summary>
		public override bool SoftwareUpdateRequired
		{
			get
			{
				try
				{
					if (connection.Type == "USB-MSD")
					{
						using (var settings = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", System.IO.FileAccess.Read))
						{
							if (settings.Chunks.ContainsKey("id"))
							{
								IdCChunk id = settings.Chunks["id"] as IdCChunk;
								if (id != null)
								{
									return id.minimumNoiseToolsVersion > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision;
								}
							}
						}
					}
				}
				catch (Exception) {}

				return false;
			}
		}

		public override string CachePath
		{
			get { return cachePath; }
			set { cachePath = value; }
		}

		/// <summary>
		/// Three paths: ICS asks the command object; firmware newer than 2.4 combines battery from
		/// GetInfo with modem, GPS, microphone and memory from GetInfo2; older firmware reports
		/// battery and, over USB-MSD only, storage. Parts that cannot be read stay as
		/// default-constructed status objects.
		/// </summary>
		public override PeripheralStatus GetPeripheralStatus()
		{
			if (!IsConnected)
			{
				throw new CommunicationException("Instrument not connected.");
			}
			if (IsUsingIcs)
			{
				PeripheralStatus status;
				try
				{
					status = icsCommand.GetPeripheralStatus().Result;
				}
				catch (AggregateException)
				{
					this.ErrorDisconnect();
					throw new CommunicationException("Instrument not connected.");
				}
				return status;
			}
			else
			{
				if (FirmwareVersion > new Version(2, 4))
				{
					GetInfo();

					PowerStatus batteryStatus = new PowerStatus();
					if (instrumentInfo != null)
					{
						batteryStatus = instrumentInfo.GetBatteryState();
					}

					GetInfo2();

					WirelessCommunicationStatus wirelessStatus = new WirelessCommunicationStatus();
					GpsStatus gpsStatus = new GpsStatus();
					MicrophoneStatus micStatus = new MicrophoneStatus();
					MemoryStatus memoryStatus = new MemoryStatus();

					if (instrumentInfo2 != null)
					{
						bool hasModem = false;
						bool hasGps = false;

						// Which peripherals are queried is decided by instrument subclass first.
						// Only a plain USB-MSD unit reads its io chunk, where a modem or second
						// wireless module in serial slot 0 and GPS in slot 1 enable those queries.
						if (this is CR247)
						{
							hasModem = true;
							hasGps = true;
						}
						else if (this is Nova)
						{
							hasModem = false;
							hasGps = false;
						}
						else if (connection.Type == "USB-MSD")
						{
							try
							{
								using (SolvoZo.Betta.GFData.SettingsStream settings = new SolvoZo.Betta.GFData.SettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read))
								{									
									if (settings.Chunks.ContainsKey("io"))
									{
										IODChunk ioChunk = (IODChunk)settings.Chunks["io"];
										if (ioChunk.sComs0 == SerialModule.Modem || ioChunk.sComs0 == SerialModule.Wireless2)
										{
											hasModem = true;
										}
										if (ioChunk.sComs1 == SerialModule.Gps) //S4 = GPS. [allow for TE:15453]
										{
											hasGps = true;
										}
									}
								}
							}
							catch (IOException) {}
						}
						else
						{
							hasModem = true;
							hasGps = true;
						}

						if (hasModem)
						{
							wirelessStatus = instrumentInfo2.GetModemState();
						}
						if (hasGps)
						{
							gpsStatus = instrumentInfo2.GetGPSState();
							// A real fix also refreshes the cached location used by the Location
							// property.
							if (gpsStatus.IsSupported && gpsStatus.FixType != GpsStatus.FixTypeEnum.NoFix)
							{
								lastLocation = gpsStatus.Location;
							}
						}
						// Unknown modem, zero signal and no fix together, with no location or a
						// zero HDOP, are treated as empty data and reset to defaults, so stale
						// zeroed readings are not shown as real status.
						if (wirelessStatus.ConnectionType == "Unknown" && wirelessStatus.SignalQuality == 0 &&
							gpsStatus.FixType == GpsStatus.FixTypeEnum.NoFix)
						{
							//These could have negative numbers for location when no fix.[TE:18793]
							if (gpsStatus.Location == null || gpsStatus.Location.HorizontalDop == 0f)
							{
								//Empty/Zeroed data.
								wirelessStatus = new WirelessCommunicationStatus();
								gpsStatus = new GpsStatus();
							}
						}

						if (this is CR465)
						{
							micStatus = instrumentInfo2.GetMicrophoneState();
						}
						// Memory is reported only for instruments with at least one supported
						// measurement type; USB-MSD counts files on the drive, while others ask
						// the instrument.
						if (supportedMeasurementTypes.Count > 0)
						{
							if (connection.Type == "USB-MSD")
							{
								memoryStatus = GetStorageInfo();
							}
							else
							{
								memoryStatus = instrumentInfo2.GetMemoryState();
							}
						}
					}

					return new PeripheralStatus(batteryStatus, memoryStatus, gpsStatus, wirelessStatus, micStatus);
				}
				else
				{
					GetInfo();
					if (instrumentInfo != null)
					{
						PowerStatus batteryStatus = instrumentInfo.GetBatteryState();
						MemoryStatus memoryStatus = new MemoryStatus();
						if (supportedMeasurementTypes.Count > 0)
						{
							if (connection.Type == "USB-MSD")
							{
								memoryStatus = GetStorageInfo();
							}
						}

						return new PeripheralStatus(batteryStatus, memoryStatus);
					}

					return new PeripheralStatus();
				}
			}
		}

		/// <summary>
		/// Estimates storage from the drive's partition folders. The settings file supplies the
		/// storage interval, per-partition sizes and which record types exist; each partition then
		/// gives a usage percent and time remaining. The result carries the highest usage and
		/// shortest remaining time over the data partitions, with audio reported separately.
		/// </summary>
		private MemoryStatus GetStorageInfo()
		{
			if (connection.Type != "USB-MSD")
			{
				return new MemoryStatus();
			}

			// sr becomes records per second, 1000 divided by the storage interval; an interval of
			// 250 gives 4. With no "rec" chunk it stays at 1000.
			float sr = 1000f;

			UInt16[] partitionSize = new UInt16[8];
			UInt16[] fileSize = new UInt16[8];
			Boolean dbPeakPresent = false;
			Boolean dbOctPresent = false;
			Boolean audioPresent = false;
			AudioQuality audioQuality = 0;
			try
			{
				using (SolvoZo.Betta.GFData.SettingsStream settings = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read))
				{
					if (settings.Chunks.ContainsKey("rec"))
					{
						sr = ((RecAChunk)settings.Chunks["rec"]).StorageInterval;
						sr = 1000.0f / sr;
					}
					
					if (settings.Chunks.ContainsKey("sys"))
					{
						SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
						partitionSize = sys.fsPartitionSize;
						fileSize = sys.fsFileSize;
						// The B revision of the sys chunk marks the combined Leq/peak layout and
						// sets the header allowance used by GetSecondsPerFile to 3 KiB.
						if (sys is SysBChunk)
						{
							dbPeakPresent = true;
							UNUSED_HEADER_SIZE = 3 * 1024; //Can totally overwrite if needed.
						}
					}
					if (settings.Chunks.ContainsKey("cap"))
					{
						CapAChunk cap = (CapAChunk)settings.Chunks["cap"];
						dbOctPresent = cap.octave.HasFlag(CapOctaveModes.Band3);
						audioPresent = cap.basic.HasFlag(CapBasicModes.Audio);
					}
					if (settings.Chunks.ContainsKey("usr"))
					{
						UsrAChunk usr = (UsrAChunk)settings.Chunks["usr"];
						if (usr is UsrBChunk)
						{
							audioQuality = ((UsrBChunk)usr).AudioQuality;
						}
					}
				}
			}
			catch (IOException) {}

			// Seeded so the first partition read always replaces them; if every partition is
			// skipped the result keeps float.MinValue and TimeSpan.MaxValue.
			float maxUsage = float.MinValue;
			TimeSpan minRemain = TimeSpan.MaxValue;

			float waveUsage = 0f;
			TimeSpan waveRemain = TimeSpan.Zero;
			float usage;

			if (audioPresent)
			{
				try
				{
				if (this is Nova)
				{
					// Bytes per second are 16/8 bytes per sample times channels times rate: Nova
					// 2*2*48000 = 192000, Voice 2*1*16000 = 32000, HiFi 2*2*96000 = 384000. Other
					// audio qualities leave wave usage and remaining at zero.
					waveRemain = CalculatePartitionSize("Record", 16 / 8 * 2, 48000f, partitionSize[0], fileSize[0], out waveUsage);
				}
				else if (audioQuality == AudioQuality.Voice)
				{
					waveRemain = CalculatePartitionSize("Record", 16 / 8 * 1, 16000f, partitionSize[0], fileSize[0], out waveUsage);
				}
				else if (audioQuality == AudioQuality.HiFi)
				{
					waveRemain = CalculatePartitionSize("Record", 16 / 8 * 2, 96000f, partitionSize[0], fileSize[0], out waveUsage);
				}
				}
				catch (IOException) {}
			}

			try
			{
				// Each partition is wrapped on its own, so a missing folder or a zero size (which
				// CalculatePartitionSize turns into IOException) only drops that partition from
				// the totals.
				TimeSpan leqRemain = CalculatePartitionSize("Spl", 16, sr, partitionSize[1], fileSize[1], out usage);
				CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref leqRemain);
			}
			catch (IOException) {}

			if (dbPeakPresent)
			{
				try
				{
				// In the combined layout, partition 2 holds 24-byte Leq/peak records and the
				// octave data sits in partition 4 at 192 bytes with third-octave bands or in
				// partition 3 at 64 bytes without them.
				TimeSpan leqRemain = CalculatePartitionSize("LeqPeak", 24, sr, partitionSize[2], fileSize[2], out usage);
				CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref leqRemain);
				}
				catch (IOException) {}

				if (dbOctPresent)
				{
					try
					{
					// Octave records are capped at 16 per second, so sr 100 is treated as 16 while
					// sr 4 stays 4.
					TimeSpan octRemain = CalculatePartitionSize("Oct", 192, Math.Min(sr, 16f), partitionSize[4], fileSize[4], out usage);
					CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref octRemain);
				}
					catch (IOException) {}
					}
				else
				{
					try
					{
					TimeSpan octRemain = CalculatePartitionSize("Oct", 64, Math.Min(sr, 16f), partitionSize[3], fileSize[3], out usage);
					CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref octRemain);
				}
					catch (IOException) {}
				}
			}
			else
			{
				// In the older layout, Leq (16 bytes), peak (8 bytes) and octave (64 bytes) each
				// use their own partition, 2, 3 and 4.
				try
				{
				TimeSpan leqRemain = CalculatePartitionSize("Leq", 16, sr, partitionSize[2], fileSize[2], out usage);
				CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref leqRemain);
				}
				catch (IOException) {}
				
				try
				{
				TimeSpan peakRemain = CalculatePartitionSize("Peak", 8, sr, partitionSize[3], fileSize[3], out usage);
				CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref peakRemain);
				}
				catch (IOException) {}

				try
				{
				TimeSpan octRemain = CalculatePartitionSize("Oct", 64, Math.Min(sr, 16f), partitionSize[4], fileSize[4], out usage);
				CheckPartitionSizes(ref maxUsage, ref minRemain, usage, ref octRemain);
				}
				catch (IOException) {}
			}

			// NOTE: This can fail if these directories doesn't exist, so try/catch
			return new MemoryStatus(0, maxUsage, minRemain, waveUsage, waveRemain);
		}

		/// <summary>
		/// Folds one partition into the running totals, keeping the largest usage and the smallest
		/// remaining time; remain is passed by reference but not changed.
		/// </summary>
		private static void CheckPartitionSizes(ref float maxUsage, ref TimeSpan minRemain, float usage, ref TimeSpan remain)
		{
			if (usage > maxUsage)
			{
				maxUsage = usage;
			}

			if (remain < minRemain)
			{
				{
					minRemain = remain; 
				}
			}
		}

		/// <summary>
		/// Usage is the count of data files (*.wav for Record, *.dat otherwise) over the count of
		/// every file in the folder. Time left is the difference of the two counts times the
		/// seconds one file holds. For example, 30 of 40 files at 3904 s per file gives 75% and
		/// 39040 s. Zero sizes throw IOException so the caller skips the partition.
		/// </summary>
		private TimeSpan CalculatePartitionSize(string folder, int sampleSize, float samplePerSecond, int partitionSize, int fileSize, out float percentUsed)
		{
			if (partitionSize == 0 || fileSize == 0)
			{
				throw new IOException();
			}

			//default
			string fileType = "*.dat";
			if (folder == "Record")
			{
				fileType = "*.wav";
			}

			string remainFolder = connection.ConnectionInfo.DeviceName + folder + @"\";

			// NOTE: For space conservation on device, we overwrite files in a rotating pattern.
			//  So we can't use the oldest/first date/number to calculate the remaining time.
			// The current record file is also always full size. (until file size doubles at the end, approx.)

			int usedFiles = Directory.GetFiles(remainFolder, fileType).Length;
			int freeFiles = Directory.GetFiles(remainFolder).Length;

			percentUsed = (usedFiles / (float) freeFiles) * 100.0f;

			double secondsPerFile = GetSecondsPerFile(sampleSize, samplePerSecond, fileSize);
			TimeSpan totalTotal = TimeSpan.FromSeconds(freeFiles * secondsPerFile);
			TimeSpan totalUsed = TimeSpan.FromSeconds(usedFiles * secondsPerFile);
			TimeSpan remain = totalTotal.Subtract(totalUsed);

			Console.WriteLine();
			return remain;
		}

		/// <summary>
		/// Seconds per file are the usable bytes, file size in KiB minus the header allowance,
		/// divided by bytes per second. A 64 KiB file with a 3072-byte header at 16 bytes and 1
		/// record per second gives (65536 - 3072) / 16 = 3904 s.
		/// </summary>
		private float GetSecondsPerFile(int sampleSize, float sampleRate, int fileSize)
		{
			//NOTE: Not Accurate - Record.wav Time Remaining in DB is off by 30 second about by the end of it's life.
			//      Because it grows slowly as it's judged not full till end.
			//                               bit * sps * 1 chan = bytes/second.
			//NOTE: byte per freq * freq sample per second * # number frequency/channel? = sampleRate

			float bytesPerSecond = sampleSize * sampleRate;
			float secondsPerFile = (fileSize * 1024 - UNUSED_HEADER_SIZE) / bytesPerSecond;
			return secondsPerFile;
		}

		public override float RunDuration
		{
			get
			{
				return liveDataParser.RunDuration;
			}
		}

		/// <summary>
		/// The core's download info takes priority when present; otherwise this instance's own
		/// dictionary is returned.
		/// </summary>
		public Dictionary<int, string> CurrentDownloadExtraInfo
		{
			get
			{
				if (core != null && core.CurrentDownloadExtraInfo != null)
				{
					return core.CurrentDownloadExtraInfo;
				}
				return currentDownloadExtraInfo;
			}
		}

		/// <summary>
		/// Watchdog loop that runs until checkConnection is cleared, so it blocks its caller and
		/// belongs on its own thread. A USB-MSD unit is dropped when the link is gone. RS232 counts
		/// passes and disconnects once the counter passes 5, then resets it. Other transports try
		/// to reconnect, enforce a five-minute idle timeout and poll during text-mode transfers.
		/// </summary>
		public void CheckConnection()
		{
			while (checkConnection)
			{
				if (connection.Type == "USB-MSD")
				{
					if (!connection.IsConnected)
					{
						IdleDisconnect();
					}
				}
				else if (connection.Type == "RS232")
				{
					if (RS232TimeoutCounter > 5)
					{
						IdleDisconnect();
						RS232TimeoutCounter = 0;
					}
					else
					{
						RS232TimeoutCounter++;
					}
				}
				else
				{
					if (!connection.IsConnected)
					{
						// After more than ReconnectionAttempts failed passes the instrument is
						// dropped with an error and the loop ends.
						if (reconnectionCounter > ReconnectionAttempts)
						{
							ErrorDisconnect();
							return;
						}
						if (connection.ConnectionInfo.AutoReconnect)
						{
							statusMessage = "ConnectionLostReconnecting";
							InvokeStatusChanged(this);
							connection.Disconnect();
							// After the one-minute wait the flag is checked again so a stop
							// request made during the sleep ends the loop without a reconnect.
							Thread.Sleep(60 * 1000); // 1 minute
							if (!checkConnection)
							{
								break;
							}
							try
							{
								connection.Connect();
								statusMessage = "Completed";
								InvokeStatusChanged(this);
							}
							catch (CommunicationException)
							{
								if (reconnectionCounter > ReconnectionAttempts)
								{
									ErrorDisconnect();
									break;
								}
							}
						}
						// The counter rises on every pass where the link is down, whether or not
						// the reconnect succeeded or was tried at all.
						reconnectionCounter++;
					}
					if (DateTime.Now.Subtract(lastCommandTime).TotalMinutes > 5 && !IsBusy && connection.ConnectionInfo.IdleDisconnect)
					{
						IdleDisconnect();
					}
					// While a file transfer runs in text mode a MEASURE? query is sent each pass;
					// send failures are ignored.
					if (fileTransfer == FileTransferState.InProgress && !connection.BinaryMode)
					{
						try
						{
							connection.Send("MEASURE?\r\n");
						}
						catch (CommunicationException) {}
					}
					// Together with the one-second sleep below, these transports are checked about
					// every six seconds.
					Thread.Sleep(5000); //5 sec
				}
				Thread.Sleep(1000); //Check 1 sec
			}
		}

		/// <summary>
		/// Both disconnect helpers go through the core when there is one so it can track the
		/// instrument. This one reports a plain status change, while ErrorDisconnect raises an
		/// error event.
		/// </summary>
		protected void IdleDisconnect()
		{
			if (core != null)
			{
				core.Disconnect(this, true);
			}
			else
			{
				Disconnect();
			}

			statusMessage = "Disconnected";
			InvokeStatusChanged(this);
		}

		protected void ErrorDisconnect()
		{
			if (core != null)
			{
				core.Disconnect(this, true);
			}
			else
			{
				Disconnect();
			}

			InvokeError(this, "Disconnected");
		}

		public override void CancelCommand()
		{
			cancelDownload = true;
		}

		/// <summary>
		/// USB-MSD plugins yield one instrument per listed drive, skipping the excluded volume
		/// label; an ANDROID plugin yields one instrument with empty connection info; other plugin
		/// types are ignored.
		/// </summary>
		public override IList<SLM> ListInstruments(SolvoZo.Betta.Core core, IList<Connection> connectionPlugins)
		{
			List<SLM> list = new List<SLM>();
			foreach (Connection plugin in connectionPlugins)
			{
				if (plugin.Type == "USB-MSD")
				{
					IList<ConnectionInfo> devices = plugin.ListDevices();
					foreach (ConnectionInfo info in devices)
					{
						DriveInfo drive = new DriveInfo(info.DeviceName);
						if (drive.VolumeLabel != "PULSARRS")	//Exclude CR828 760 Pulsar logger temperature device
						{
							list.Add((SLM)Create(plugin.Create(CustomiseConnectionInfo(info)), core));
						}
					}
				}
				else if (plugin.Type == "ANDROID")
				{
					list.Add((SLM)Create(plugin.Create(new SolvoZo.Betta.Communication.ConnectionInfo()), core));
				}
			}
			return list;
		}

		public override bool ClearMemory()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Over ICS the status is refreshed at most once every five seconds; a failed refresh keeps
		/// the last values. Without ICS the cached flag is returned as is.
		/// </summary>
		public override bool IsRecordingData
		{
			get
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}
				if (IsUsingIcs)
				{
					if (lastStatusUpdate < DateTime.Now.AddSeconds(-5))
					{
						try
						{
							InstrumentStatus instrumentStatus = icsCommand.GetInstrumentStatus().Result;
							isRecording = instrumentStatus.IsMeasuringData;
							audioRecording = instrumentStatus.IsRecordingAudio;
							lastStatusUpdate = DateTime.Now;
						}
						catch (AggregateException)
						{
						}
					}
				}
				return isRecording;
			}

			set
			{
				if (value)
				{
					StartMeasurement();
				}
				else
				{
					StopMeasurement();
				}
			}
		}

		public override bool IsMeasurementPaused
		{
			get
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}
				return isPaused;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override bool IsRecordingAudio
		{
			get
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}
				return audioRecording;
			}
			set
			{
				if (!IsConnected)
				{
					throw new CommunicationException("Instrument not connected.");
				}
			}
		}

		/// <summary>
		/// The ICS path confirms the new state by reading it back. The text path only sends the
		/// command, ignores a timeout and leaves isRecording unchanged.
		/// </summary>
		public override void StartMeasurement()
		{
			if (!IsConnected)
			{
				throw new CommunicationException("Instrument not connected.");
			}
			if (IsUsingIcs)
			{
				try
				{
					icsCommand.StartMeasurement().Wait();
					InstrumentStatus instrumentStatus = icsCommand.GetInstrumentStatus().Result;
					isRecording = instrumentStatus.IsMeasuringData;
					audioRecording = instrumentStatus.IsRecordingAudio;
					lastStatusUpdate = DateTime.Now;
				}
				catch (AggregateException)
				{
					this.ErrorDisconnect();
					throw new CommunicationException("Instrument not connected.");
				}
			}
			else
			{
				try
				{
					connection.Send("MEASURE START\r\n");
				}
				catch (TimeoutException) { }
			}
		}

		public override void StopMeasurement()
		{
			if (!IsConnected)
			{
				throw new CommunicationException("Instrument not connected.");
			}
			if (IsUsingIcs)
			{
				try
				{
					icsCommand.StopMeasurement().Wait();
					InstrumentStatus instrumentStatus = icsCommand.GetInstrumentStatus().Result;
					isRecording = instrumentStatus.IsMeasuringData;
					audioRecording = instrumentStatus.IsRecordingAudio;
					lastStatusUpdate = DateTime.Now;
				}
				catch (AggregateException)
				{
					this.ErrorDisconnect();
					throw new CommunicationException("Instrument not connected.");
				}
			}
			else
			{
				try
				{
					connection.Send("MEASURE STOP\r\n");
				}
				catch (TimeoutException) { }
			}
		}

		/// <summary>
		/// Connect sequence: identify, validate model, load capabilities and cache, then update
		/// GPS. Both queries are sent before the wait, 1 s for USB-MSD or RS232 and 3 s otherwise,
		/// and GetIdn then parses the replies. A dropped link or a still-unknown serial ends the
		/// sequence early.
		/// </summary>
		private void GetConfiguration()
		{
			statusMessage = "CheckingInstrumentConfiguration";
			InvokeStatusChanged(this);

			Thread.Sleep(1000);

			connection.Send("IDN?\r\n");
			connection.Send("S\r\n"); //If instrument has wrong cap, this will switch to a default one.
			int waitTime = 3000;
			if (connection.Type == "USB-MSD" || connection.Type == "RS232")
			{
				waitTime = 1000;
			}
			Thread.Sleep(waitTime);

			GetIdn();
			if (!connection.IsConnected)
			{
				return;
			}

			StopLiveData();
			StopFastLiveData();

			// We can't read the cap file without the serialNumber
			// Only needed for versions that don't support serial number in 'IDN?'.
			if (serialNumber == null && connection.Type == "USB-MSD")
			{
				try
				{
					using (SolvoZo.Betta.GFData.SettingsStream settings = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read))
					{
						serialNumber = settings.Instrument.serial;
						subType = ((SolvoZo.Betta.GFData.SysAChunk)settings.Chunks["sys"]).typeName;
					}
				}
				catch (IOException) { }
			}

			if (serialNumber == null)
			{
				//Just disconnected.
				return;
			}
			
			// check subType
			if (subType != null && subType != "BOOT" && subType != "UPGRADER" && subType != "------")
			{
				if (this is CR465)
				{
					if (!subType.StartsWith("CR:465") && !subType.StartsWith("TESTING_Galac"))
					{
						throw new NotSupportedException(subType);
					}
				}
				else if (this is CR365)
				{
					if (!subType.StartsWith("CR:365") && !subType.StartsWith("TESTING_NP"))
					{
						throw new NotSupportedException(subType);
					}
				}
				else if (this is CR247)
				{
					if (!subType.StartsWith("CR:247") && !subType.StartsWith("TESTING_Invic"))
					{
						throw new NotSupportedException(subType);
					}
				}
				else if (this is Nova)
				{
					if (!subType.StartsWith("Model 4") && !subType.StartsWith("TESTING_Nova"))
					{
						throw new NotSupportedException(subType);
					}
				}
				else
				{
					if (!subType.StartsWith("CR:15") && !subType.StartsWith("CR:16") && 
						!subType.StartsWith("CR:17") && !subType.StartsWith("CR:19") && 
						!subType.StartsWith("CR:816") && !subType.StartsWith("NNR") &&
						subType != "TESTING" && subType != "TESTING_RevE")
					{
						throw new NotSupportedException(subType);
					}
				}
			}


			string cpu = this.GetCpuId();
			GetCapabilities();

			// Acoustics stores the instrument and turns a store failure into a "CannotLoadConfig"
			// communication error; Traffic only adds it to the cache.
			if (CurrentNoiseSystem == NoiseSystem.Acoustics)
			{
				try
				{
					StoreInstrument(cpu);
				}
				catch (InstrumentException)
				{
					throw new CommunicationException("CannotLoadConfig");
				}
			}
			else if (CurrentNoiseSystem == NoiseSystem.Traffic)
			{
				AddInstrumentToCache(cpu, true);
			}
			statusMessage = "Done";
			InvokeStatusChanged(this);

			UpdateGPSData();
			
			// Delete old data (more than 5 days old)
			ThreadPool.QueueUserWorkItem(state => {
				try
				{
					string cachePath = CachePath;
					string sn = SerialNumber;
					DateTime oldestDate = DateTime.Now.Date.AddDays(-5);

					string[] files = Directory.GetFiles(cachePath + sn + Path.DirectorySeparatorChar);

					foreach (string file in files)
					{
						try
						{
							// only get details if older than oldest date
							if (File.GetCreationTime(file) < oldestDate)
							{
								File.Delete(file);
							}
						}
						catch (IOException) { }
						catch (UnauthorizedAccessException) { }
						catch (ArgumentException) { } 
					}
				}
				catch (Exception) {}
			});
		}

		/// <summary>
		/// Returns null unless a USB-MSD setting file can be read and its id chunk is the B
		/// revision.
		/// </summary>
		private string GetCpuId()
		{
			//Note: If bug happens here, it could mean two CPU IDs were written to setting. CPU Id should be on ID, Not SYSTEM.
			string cpuId = null;
			if (connection.Type == "USB-MSD")
			{
				try
				{
					using (SolvoZo.Betta.GFData.SettingsStream settings = CreateSettingsStream(connection.ConnectionInfo.DeviceName + "setting", FileAccess.Read))
					{
						IdBChunk id = ((IdBChunk) settings.Instrument);
						cpuId = id.CpuId;
					}
				}
				catch (IOException) { }
				catch (InvalidCastException) { }
			}

			return cpuId;
		}
	}
}
