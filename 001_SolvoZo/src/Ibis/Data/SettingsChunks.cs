using System;
using System.Collections.Generic;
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
		/// <summary>The integrator whose dose is watched (its place among the integrators).</summary>
		public int DoseWarningIntegrator;
		/// <summary>Percent; 0 for off.</summary>
		public int DoseWarningLevel;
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

	/// <summary>A task of the weekly timer: what it does, at which time of the day.</summary>
	public class ScheduledTask
	{
		public ScheduledTaskType Command { get; set; }
		/// <summary>From midnight; a stop or resume past midnight is more than a day.</summary>
		public TimeSpan TimeStamp { get; set; }
	}

	/// <summary>
	/// "tima": the weekly timer: on/off (byte), the days it runs on (byte, bit 0 Monday .. bit 6
	/// Sunday), then its 24 tasks, each the command (byte) and the time from midnight (UInt32 seconds).
	/// </summary>
	public struct TimAChunk : IChunkData
	{
		public const int TASKS = 24;
		private const int TASK_SIZE = 5;

		private byte timersEnabled;
		private byte days;
		private ScheduledTask[] tasks;

		public bool TimersEnabled
		{
			get { return timersEnabled != 0; }
			set { timersEnabled = (byte)(value ? 1 : 0); }
		}

		public bool Monday { get { return Day(0); } set { Day(0, value); } }
		public bool Tuesday { get { return Day(1); } set { Day(1, value); } }
		public bool Wednesday { get { return Day(2); } set { Day(2, value); } }
		public bool Thursday { get { return Day(3); } set { Day(3, value); } }
		public bool Friday { get { return Day(4); } set { Day(4, value); } }
		public bool Saturday { get { return Day(5); } set { Day(5, value); } }
		public bool Sunday { get { return Day(6); } set { Day(6, value); } }

		private bool Day(int bit)
		{
			return (days & (1 << bit)) != 0;
		}

		private void Day(int bit, bool on)
		{
			days = (byte)(on ? days | (1 << bit) : days & ~(1 << bit));
		}

		/// <summary>The tasks in their order; with enabledOnly, those whose command is not Disabled.</summary>
		public IList<ScheduledTask> GetTasks(bool enabledOnly)
		{
			List<ScheduledTask> list = new List<ScheduledTask>();
			foreach (ScheduledTask task in tasks ?? new ScheduledTask[0])
			{
				if (task != null && (!enabledOnly || task.Command != ScheduledTaskType.Disabled))
					list.Add(task);
			}
			return list;
		}

		/// <summary>Sets the tasks (at most TASKS; the places left are Disabled).</summary>
		public void SetTasks(IList<ScheduledTask> list)
		{
			tasks = new ScheduledTask[TASKS];
			for (int i = 0; i < TASKS; i++)
				tasks[i] = i < list.Count ? list[i] : new ScheduledTask();
		}

		public void Parse(byte[] data)
		{
			timersEnabled = data.Length > 0 ? data[0] : (byte)0;
			days = data.Length > 1 ? data[1] : (byte)0;
			tasks = new ScheduledTask[TASKS];
			for (int i = 0; i < TASKS; i++)
			{
				int at = 2 + i * TASK_SIZE;
				tasks[i] = at + TASK_SIZE <= data.Length
					? new ScheduledTask() { Command = (ScheduledTaskType)data[at], TimeStamp = TimeSpan.FromSeconds(BitConverter.ToUInt32(data, at + 1)) }
					: new ScheduledTask();
			}
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[2 + TASKS * TASK_SIZE];
			data[0] = timersEnabled;
			data[1] = days;
			for (int i = 0; i < TASKS && tasks != null && i < tasks.Length; i++)
			{
				int at = 2 + i * TASK_SIZE;
				data[at] = (byte)tasks[i].Command;
				BitConverter.GetBytes((uint)tasks[i].TimeStamp.TotalSeconds).CopyTo(data, at + 1);
			}
			return data;
		}
	}

	/// <summary>A scheduled task of the noise pen: what it does, when (UInt32 seconds since 1970).</summary>
	public struct NPScheduledTask
	{
		public ScheduledTaskType scheduledCommand;
		public uint TimeStamp;
	}

	/// <summary>
	/// "ptma": the scheduled measurements (noise pen): on/off (byte), then 16 tasks, each the
	/// command (byte) and its time (UInt32 seconds since 1970).
	/// </summary>
	public struct PtmAChunk : IChunkData
	{
		public const int TASKS = 16;
		private const int TASK_SIZE = 5;

		private byte timersEnabled;
		public NPScheduledTask[] scheduledTasks;

		public bool TimersEnabled
		{
			get { return timersEnabled != 0; }
			set { timersEnabled = (byte)(value ? 1 : 0); }
		}

		public void Parse(byte[] data)
		{
			timersEnabled = data.Length > 0 ? data[0] : (byte)0;
			scheduledTasks = new NPScheduledTask[TASKS];
			for (int i = 0; i < TASKS && 1 + (i + 1) * TASK_SIZE <= data.Length; i++)
			{
				int at = 1 + i * TASK_SIZE;
				scheduledTasks[i].scheduledCommand = (ScheduledTaskType)data[at];
				scheduledTasks[i].TimeStamp = BitConverter.ToUInt32(data, at + 1);
			}
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[1 + TASKS * TASK_SIZE];
			data[0] = timersEnabled;
			for (int i = 0; i < TASKS && scheduledTasks != null && i < scheduledTasks.Length; i++)
			{
				int at = 1 + i * TASK_SIZE;
				data[at] = (byte)scheduledTasks[i].scheduledCommand;
				BitConverter.GetBytes(scheduledTasks[i].TimeStamp).CopyTo(data, at + 1);
			}
			return data;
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
