using System;
using System.Runtime.InteropServices;
using SolvoZo.Betta.Data.Calculation;

// The records of the badge's settings. No code of the first commit shows their byte layout: the
// fields below, in their order and sizes (Pack = 1, little-endian, enums as their Int32 or byte
// value, names as fixed NUL-padded ASCII), are our own plain choice, holding what the callers
// (TELDAVIK, SettingsTELDAVIK, CR120Settings, IbisQuickSettings) read and set.
namespace SolvoZo.Ibis.Data
{
	/// <summary>"in1a" .. "in4a": one of the four integrators (dose/Leq channels), with its SPL max and upper limit (ULT).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct IntAChunk
	{
		private byte enabled;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		private string channelName;
		public FrequencyWeighting freqWeighting;
		public TimeWeighting timeWeighting;
		public ExchangeRate exchangeRate;
		public float threshold;
		public float criterionLevel;
		/// <summary>Seconds.</summary>
		public int criterionTime;
		public TimeHistoryRate timeHistoryRate;
		public FrequencyWeighting maxFreqWeighting;
		public SPLTimeWeighting maxTimeWeighting;
		public FrequencyWeighting ultFreqWeighting;
		public TimeWeighting ultTimeWeighting;
		public int ultLevel;

		public bool IsEnabled
		{
			get { return enabled != 0; }
			set { enabled = (byte)(value ? 1 : 0); }
		}

		public string ChannelName
		{
			get { return channelName ?? ""; }
			set { channelName = value; }
		}

		public float ThresholdLevel
		{
			get { return threshold; }
			set { threshold = value; }
		}

		public float CriterionLevel
		{
			get { return criterionLevel; }
			set { criterionLevel = value; }
		}

		public TimeSpan CriterionTime
		{
			get { return TimeSpan.FromSeconds(criterionTime); }
			set { criterionTime = (int)value.TotalSeconds; }
		}

		public int UltLevel
		{
			get { return ultLevel; }
			set { ultLevel = value; }
		}

		/// <summary>The name of the SPL max value this channel stores, e.g. "LASMax" (its minimum is stored as "LASMin").</summary>
		public string SPLTypeString
		{
			get { return "L" + maxFreqWeighting + (maxTimeWeighting == SPLTimeWeighting.Slow ? "S" : "F") + "Max"; }
		}

		/// <summary>The name of the upper-limit value this channel stores, e.g. "LASUlt".</summary>
		public string UltTypeString
		{
			get { return "L" + ultFreqWeighting + ultTimeWeighting.ToString().Substring(0, 1) + "Ult"; }
		}

		/// <summary>Enables the channel with the integrator's name and settings.</summary>
		public void FromIntegratorObject(Integrator integrator)
		{
			IsEnabled = true;
			channelName = integrator.name;
			freqWeighting = integrator.freqWeighting;
			timeWeighting = integrator.timeWeighting;
			exchangeRate = integrator.exchangeRate;
			threshold = integrator.threshold;
			criterionLevel = integrator.criterionLevel;
			criterionTime = integrator.criterionTime;
			ultLevel = integrator.ultLevel;
		}

		/// <summary>The integrator this channel runs (named by the channel).</summary>
		public Integrator ToIntegratorObject()
		{
			return new Integrator(ChannelName, exchangeRate, timeWeighting, threshold, criterionLevel, criterionTime, freqWeighting) { ultLevel = ultLevel };
		}
	}

	/// <summary>"pk1a", "pk2a": a peak channel.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PeakAChunk
	{
		private byte enabled;
		private FrequencyWeighting freqWeighting;
		private TimeHistoryRate timeHistoryRate;

		public bool IsEnabled
		{
			get { return enabled != 0; }
			set { enabled = (byte)(value ? 1 : 0); }
		}

		public FrequencyWeighting FreqWeighting
		{
			get { return freqWeighting; }
			set { freqWeighting = value; IsEnabled = true; }
		}

		public TimeHistoryRate TimeHistoryRate
		{
			get { return timeHistoryRate; }
			set { timeHistoryRate = value; }
		}

		/// <summary>The name of the peak value this channel stores, e.g. "LCPeak".</summary>
		public string PeakTypeString
		{
			get { return "L" + freqWeighting + "Peak"; }
		}
	}

	/// <summary>"octa": the octave band analysis.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OctAChunk
	{
		private byte enabled;
		private TimeHistoryRate timeHistoryRate;

		public bool IsEnabled
		{
			get { return enabled != 0; }
			set { enabled = (byte)(value ? 1 : 0); }
		}

		public TimeHistoryRate TimeHistoryRate
		{
			get { return timeHistoryRate; }
			set { timeHistoryRate = value; }
		}
	}

	/// <summary>"gena": general settings: tamper (movement) thresholds, dose warning, calibrator level, bluetooth, first run, the badge's description.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GenAChunk
	{
		public byte TamperThresholdX;
		public byte TamperThresholdY;
		public byte TamperThresholdZ;
		/// <summary>The integrator (1 .. 4) whose dose is watched; 0 for none.</summary>
		public byte DoseWarningIntegrator;
		/// <summary>Percent.</summary>
		public ushort DoseWarningLevel;
		public float ExpectedCalLevel;
		private byte bluetooth;
		private byte firstRun;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string BadgeDescription;

		/// <summary>The badge has not been set up since its factory settings.</summary>
		public bool FirstRun
		{
			get { return firstRun != 0; }
			set { firstRun = (byte)(value ? 1 : 0); }
		}

		public bool IsBluetoothEnabled
		{
			get { return bluetooth != 0; }
			set { bluetooth = (byte)(value ? 1 : 0); }
		}
	}

	/// <summary>"cala": the last calibration.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct CalAChunk
	{
		private uint calibrationTime;
		private float offset;
		private float calibrationLevel;

		public DateTime CalibrationTime
		{
			get { return ChunkReader.Epoch.AddSeconds(calibrationTime); }
			set { calibrationTime = (uint)(value - ChunkReader.Epoch).TotalSeconds; }
		}

		public float Offset
		{
			get { return offset; }
			set { offset = value; }
		}

		public float CalibrationLevel
		{
			get { return calibrationLevel; }
			set { calibrationLevel = value; }
		}
	}

	/// <summary>"tima": the weekly timers (on/off).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TimAChunk
	{
		private byte timersEnabled;

		public bool TimersEnabled
		{
			get { return timersEnabled != 0; }
			set { timersEnabled = (byte)(value ? 1 : 0); }
		}
	}

	/// <summary>"ptma": the scheduled tasks (on/off).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PtmAChunk
	{
		private byte timersEnabled;

		public bool TimersEnabled
		{
			get { return timersEnabled != 0; }
			set { timersEnabled = (byte)(value ? 1 : 0); }
		}
	}

	/// <summary>"otpa" (system settings): the factory noise corrections, overload point, and the microphone's sensitivity, serial and type.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OtpAChunk
	{
		public float NoiseCorrectionA;
		public float NoiseCorrectionC;
		public float NoiseCorrectionZ;
		public float OverloadPoint;
		public float MicSensitivity;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string MicSerial;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string MicType;
	}

	/// <summary>"ofta" (system settings): the factory offsets of the octave bands (31.5 Hz .. 16 kHz).</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OftAChunk
	{
		public const int BANDS = 10;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = BANDS)]
		private float[] octaveOffsets;

		public float[] OctaveOffsets
		{
			get { return octaveOffsets ?? new float[BANDS]; }
			set
			{
				octaveOffsets = new float[BANDS];
				Array.Copy(value, octaveOffsets, Math.Min(BANDS, value.Length));
			}
		}
	}

	/// <summary>
	/// "wnda": the pages of the display (wand), five of WandDisplayPageSettings' bytes (template,
	/// title, four values) one after another.
	/// </summary>
	public struct WndAChunk : IChunkData
	{
		public const int PAGES = 5;
		private const int PAGE_SIZE = 2 + WandDisplayPageSettings.MAX_VALUES;

		public WandDisplayPageSettings[] pageSettings;

		public void Parse(byte[] data)
		{
			pageSettings = new WandDisplayPageSettings[PAGES];
			for (int i = 0; i < PAGES && (i + 1) * PAGE_SIZE <= data.Length; i++)
			{
				int at = i * PAGE_SIZE;
				PageValueType[] values = new PageValueType[WandDisplayPageSettings.MAX_VALUES];
				for (int v = 0; v < values.Length; v++)
					values[v] = (PageValueType)data[at + 2 + v];
				pageSettings[i] = new WandDisplayPageSettings((PageTemplate)data[at], (PageTitleType)data[at + 1], values);
			}
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[PAGES * PAGE_SIZE];
			for (int i = 0; i < PAGES && pageSettings != null && i < pageSettings.Length; i++)
			{
				int at = i * PAGE_SIZE;
				data[at] = (byte)pageSettings[i].PageTemplateType;
				data[at + 1] = (byte)pageSettings[i].TitleType;
				PageValueType[] values = pageSettings[i].Values;
				for (int v = 0; v < values.Length; v++)
					data[at + 2 + v] = (byte)values[v];
			}
			return data;
		}
	}
}
