using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.GFData
{
    // Settings records of the instrument, found in its settings file and carried into the files
    // it measures (the overview's settings record, the time history files). Layouts: see
    // ChunkReader.

    /// <summary>
    /// "ln a" (key "ln ", "ln2", "ln3"): a statistical level (Ln) setting: what the levels are
    /// taken from (equivalent levels or time-weighted levels, with their weightings), how often
    /// (StorageInterval, ms) and up to seven custom percentiles besides the fixed ones (1, 5, 10,
    /// 50, 90, 95, 99). A custom percentile of 0 is an empty slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnAChunk : IEnumerable<float>
    {
        public LNDataType eDataType;
        public FrequencyWeighting eDataTypeFreq;
        public TimeWeighting eDataTypeTime;
        private float storageInterval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        private float[] customLn = new float[7];

        /// <summary>Milliseconds between levels.</summary>
        public float StorageInterval
        {
            get { return storageInterval; }
            set { storageInterval = value; }
        }

        public int CustomLnCount
        {
            get { return customLn.Length; }
        }

        /// <summary>
        /// The custom percentile in slot index; an index outside the slots throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if (index < 0 || index >= customLn.Length)
                    throw new ArgumentOutOfRangeException("index");
                return customLn[index];
            }
            set
            {
                if (index < 0 || index >= customLn.Length)
                    throw new ArgumentOutOfRangeException("index");
                customLn[index] = value;
            }
        }

        /// <summary>
        /// The name the levels' values are stored under, before the percentile: "LAeq" for
        /// equivalent levels, "LAF" or "LAS" for time-weighted ones ("LAF" + "90" -> "LAF90").
        /// </summary>
        public string GetLnTypeString()
        {
            return GetTypeString(eDataTypeFreq.ToString());
        }

        /// <summary>
        /// The same for the third-octave band levels, which carry no frequency weighting: "LZeq",
        /// "LZF" or "LZS".
        /// </summary>
        public string GetThirdOctLnTypeString()
        {
            return GetTypeString(FrequencyWeighting.Z.ToString());
        }

        private string GetTypeString(string frequencyWeighting)
        {
            if (eDataType == LNDataType.EQUIVALENT)
                return "L" + frequencyWeighting + "eq";
            return "L" + frequencyWeighting + (eDataTypeTime == TimeWeighting.Fast ? "F" : "S");
        }

        /// <summary>
        /// Whether the levels are taken the same way (type and weightings), so that the fixed
        /// percentiles of both settings are the same values.
        /// </summary>
        public bool AreSettingsIdentical(LnAChunk other)
        {
            return other != null && eDataType == other.eDataType && eDataTypeFreq == other.eDataTypeFreq
                && (eDataType == LNDataType.EQUIVALENT || eDataTypeTime == other.eDataTypeTime);
        }

        /// <summary>
        /// The same setting altogether: taken the same way, as often, with the same custom percentiles.
        /// </summary>
        public override bool Equals(object obj)
        {
            LnAChunk other = obj as LnAChunk;
            return other != null && AreSettingsIdentical(other) && storageInterval == other.storageInterval
                && customLn.SequenceEqual(other.customLn);
        }

        public override int GetHashCode()
        {
            return GetLnTypeString().GetHashCode();
        }

        public IEnumerator<float> GetEnumerator()
        {
            return ((IEnumerable<float>)customLn).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// "iua a", "iub a" in the settings, "it2a", "it3a" in a measurement's files: a user
    /// integrator (name, exchange rate, time and frequency weighting, threshold, criterion level
    /// and time in seconds), and the level (maxFlag) above which, in maxFlagTimeWeighting, the
    /// instrument counts the seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IntUserA
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        public ExchangeRate exchangeRate;
        public IntegratorTimeWeighting timeWeighting;
        public FrequencyWeighting freqWeighting;
        public float threshold;
        public float criterionLevel;
        public uint criterionTime;
        public float maxFlag;
        public IntegratorTimeWeighting maxFlagTimeWeighting;

        /// <summary>
        /// The integrator this setting describes; a predefined integrator when it is one.
        /// </summary>
        public Integrator ToIntegratorObject()
        {
            // The weighting goes over by name; a flag value stands for the weighting it flags
            // (LAS: slow, LAF and LAeq: fast).
            TimeWeighting weighting;
            if (!Enum.TryParse(timeWeighting.ToString(), out weighting))
                weighting = timeWeighting == IntegratorTimeWeighting.FLAG_LAS ? TimeWeighting.Slow : TimeWeighting.Fast;
            Integrator integrator = new Integrator(name, exchangeRate, weighting, threshold, criterionLevel, (int)criterionTime, freqWeighting);
            return Integrator.PREDEFINED_INTEGRATORS.FirstOrDefault(x => x.Equals(integrator)) ?? integrator;
        }
    }

    /// <summary>
    /// "mova": the two moving averages (LeqT1, LeqT2): their periods in seconds and their
    /// frequency weighting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MovAChunk
    {
        public uint avgPeriod1;
        public uint avgPeriod2;
        public FrequencyWeighting freqWeighting;

        /// <summary>e.g. "LAeq,15min".</summary>
        public string LeqT1DisplayName
        {
            get { return DisplayName(avgPeriod1); }
        }

        public string LeqT2DisplayName
        {
            get { return DisplayName(avgPeriod2); }
        }

        private string DisplayName(uint period)
        {
            string length;
            if (period > 0 && period % 3600 == 0)
                length = (period / 3600).ToString(CultureInfo.InvariantCulture) + "h";
            else if (period > 0 && period % 60 == 0)
                length = (period / 60).ToString(CultureInfo.InvariantCulture) + "min";
            else
                length = period.ToString(CultureInfo.InvariantCulture) + "s";
            return "L" + freqWeighting + "eq," + length;
        }
    }

    /// <summary>
    /// "movb": adds whether the averages ignore pauses and whether they stop while paused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MovBChunk : MovAChunk
    {
        private const byte FLAG_IGNORE_PAUSE = 0x01;
        private const byte FLAG_STOP_WHEN_PAUSED = 0x02;

        private byte flags;

        public bool IgnorePause
        {
            get { return (flags & FLAG_IGNORE_PAUSE) != 0; }
        }

        public bool StopWhenPaused
        {
            get { return (flags & FLAG_STOP_WHEN_PAUSED) != 0; }
        }
    }

    /// <summary>
    /// "tona": tone detection in the third-octave spectrum: the method and its five thresholds (dB).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TonAChunk
    {
        public ToneDetectionMethod Method;
        public ushort ToneDetectionThreshold1;
        public ushort ToneDetectionThreshold2;
        public ushort ToneDetectionThreshold3;
        public ushort ToneDetectionThreshold4;
        public ushort ToneDetectionThreshold5;

        /// <summary>
        /// The setting as the parameter data of the band levels it was applied to, e.g.
        /// "Method=Improved;T1=18;T2=15;T3=8;T4=5;T5=5".
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Method={0};T1={1};T2={2};T3={3};T4={4};T5={5}", Method,
                ToneDetectionThreshold1, ToneDetectionThreshold2, ToneDetectionThreshold3, ToneDetectionThreshold4, ToneDetectionThreshold5);
        }
    }

    /// <summary>
    /// "reca": how the instrument records its time history: the storage interval in ms.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecAChunk
    {
        private float storageInterval = 1000;

        public float StorageInterval
        {
            get { return storageInterval; }
            set { storageInterval = value; }
        }
    }

    /// <summary>
    /// "tmra" (and "Tmra", the noise-nuisance timer): the instrument's timers: whether they are
    /// used, the repeat interval and the four times of day (seconds from midnight) of the
    /// day/evening/night timer, which the CR:100 page reads and writes as DEN1 to DEN4; more
    /// than a day is not set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrAChunk
    {
        private byte useTimers;
        public TimerInterval Interval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] DayEveNightTimes = new uint[4];

        public bool UseTimers
        {
            get { return useTimers != 0; }
            set { useTimers = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "tmrb": adds the timer mode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrBChunk : TmrAChunk
    {
        public TimerMode Mode;
    }

    /// <summary>
    /// "tmrc": adds the length (seconds) of a user-defined repeat interval.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrCChunk : TmrBChunk
    {
        public int UserTimerLength;
    }

    /// <summary>
    /// "tmrd": adds the single timer: the length (seconds) of its measurement and whether it
    /// pauses instead of stopping.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrDChunk : TmrCChunk
    {
        private byte pauseSingleTimer;
        public int UserSingleTimerLength;

        public bool PauseSingleTimer
        {
            get { return pauseSingleTimer != 0; }
            set { pauseSingleTimer = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "capa": what the instrument can do (basic, advanced, octave modes and the special
    /// instrument it is) and the time span its audit store covers (seconds since 1970; 0, that
    /// is 1970, when not set). Audit store records keep it inside them, where it is marshalled
    /// in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CapAChunk
    {
        public CapBasicModes basic;
        public CapAdvancedModes advanced;
        public CapOctaveModes octave;
        public CapSpecialInstruments specialInstruments;
        private uint auditStoreStartDate;
        private uint auditStoreEndDate;

        public DateTime AuditStoreStartDate
        {
            get { return ChunkReader.Epoch.AddSeconds(auditStoreStartDate); }
        }

        public DateTime AuditStoreEndDate
        {
            get { return ChunkReader.Epoch.AddSeconds(auditStoreEndDate); }
        }
    }

    /// <summary>
    /// "et1a" .. "et5a" (key "et" + number): a trigger: its name, whether it is on, what it does
    /// when it fires (record audio, an event, send e-mail, SMS, a tweet, toggle the I/O line),
    /// how long its rules must hold (SustainDuration, s), how many events a timer period may
    /// have, the tolerance, and how many rules of the rule list ("tgr") are its own. The triggers
    /// take their rules from the list in turn, RuleCount each; a trigger with none is not in use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ETAChunk
    {
        private const byte FLAG_ENABLED = 0x01;
        private const byte FLAG_RECORD_AUDIO = 0x02;
        private const byte FLAG_RECORD_EVENT = 0x04;
        private const byte FLAG_SEND_EMAIL = 0x08;
        private const byte FLAG_SEND_SMS = 0x10;
        private const byte FLAG_SEND_TWITTER = 0x20;
        private const byte FLAG_TOGGLE_IO_LINE = 0x40;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Name;
        private byte flags;
        public ushort SustainDuration;
        public ushort MaxEventPerTimer;
        public ushort Tolerance;
        public ushort RuleCount;

        public bool IsInUse
        {
            get { return RuleCount > 0; }
        }

        public bool Enabled
        {
            get { return GetFlag(FLAG_ENABLED); }
            set { SetFlag(FLAG_ENABLED, value); }
        }

        public bool RecordAudio
        {
            get { return GetFlag(FLAG_RECORD_AUDIO); }
            set { SetFlag(FLAG_RECORD_AUDIO, value); }
        }

        public bool RecordEvent
        {
            get { return GetFlag(FLAG_RECORD_EVENT); }
            set { SetFlag(FLAG_RECORD_EVENT, value); }
        }

        public bool SendEmail
        {
            get { return GetFlag(FLAG_SEND_EMAIL); }
            set { SetFlag(FLAG_SEND_EMAIL, value); }
        }

        public bool SendSMS
        {
            get { return GetFlag(FLAG_SEND_SMS); }
            set { SetFlag(FLAG_SEND_SMS, value); }
        }

        public bool SendTwitter
        {
            get { return GetFlag(FLAG_SEND_TWITTER); }
            set { SetFlag(FLAG_SEND_TWITTER, value); }
        }

        public bool ToggleIOLine
        {
            get { return GetFlag(FLAG_TOGGLE_IO_LINE); }
            set { SetFlag(FLAG_TOGGLE_IO_LINE, value); }
        }

        protected bool GetFlag(byte flag)
        {
            return (flags & flag) != 0;
        }

        protected void SetFlag(byte flag, bool value)
        {
            flags = (byte)(value ? flags | flag : flags & ~flag);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// "et1b" ..: adds the kind of trigger and whether it sends a report of the values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ETBChunk : ETAChunk
    {
        public TemplateType Type;
        private byte sendReport;

        public bool SendReport
        {
            get { return sendReport != 0; }
            set { sendReport = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// One rule of a trigger. Type says what it tests (a level, its rate of change, a tone, a
    /// dose), Data which value. A level rule has one threshold, a rate-of-change rule up to
    /// three; a threshold is kept in 0.1 dB with its condition, and a threshold whose condition
    /// is NONE is not set. A dose rule keeps its dose target and step (percent) in the first
    /// two threshold places. The meaning of Param1 .. Param5 depends on the type (time
    /// constants in ms, periods, minimum durations, the tone weighting, dose start, period
    /// and level).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TriggerRule
    {
        public static readonly TriggerRule BLANK = new TriggerRule();

        public RuleType Type;
        public RuleData Data;
        private byte invert;
        private short threshold1;
        private ThresholdCondition condition1;
        private short threshold2;
        private ThresholdCondition condition2;
        private short threshold3;
        private ThresholdCondition condition3;
        public ushort Param1;
        public ushort Param2;
        public ushort Param3;
        public ushort Param4;
        public ushort Param5;

        /// <summary>The rule holds when its test fails.</summary>
        public bool Invert
        {
            get { return invert != 0; }
            set { invert = (byte)(value ? 1 : 0); }
        }

        public void GetThreshold1(out float threshold, out ThresholdCondition condition)
        {
            threshold = threshold1 / 10f;
            condition = condition1;
        }

        /// <summary>
        /// Gives the second threshold if it is set; otherwise leaves threshold and condition as they are.
        /// </summary>
        public void GetThreshold2(ref float threshold, ref ThresholdCondition condition)
        {
            if (condition2 != ThresholdCondition.NONE)
            {
                threshold = threshold2 / 10f;
                condition = condition2;
            }
        }

        /// <summary>
        /// Gives the third threshold if it is set; otherwise leaves threshold and condition as they are.
        /// </summary>
        public void GetThreshold3(ref float threshold, ref ThresholdCondition condition)
        {
            if (condition3 != ThresholdCondition.NONE)
            {
                threshold = threshold3 / 10f;
                condition = condition3;
            }
        }

        public void SetThreshold1(float threshold, ThresholdCondition condition)
        {
            threshold1 = ToTenths(threshold);
            condition1 = condition;
        }

        public void SetThreshold2(float threshold, ThresholdCondition condition)
        {
            threshold2 = ToTenths(threshold);
            condition2 = condition;
        }

        public void SetThreshold3(float threshold, ThresholdCondition condition)
        {
            threshold3 = ToTenths(threshold);
            condition3 = condition;
        }

        public void GetDoseAndSteps(ref int dose, ref int stepPercent)
        {
            dose = threshold1;
            stepPercent = threshold2;
        }

        public void SetDoseAndSteps(int dose, int stepPercent)
        {
            threshold1 = (short)dose;
            threshold2 = (short)stepPercent;
        }

        private static short ToTenths(float threshold)
        {
            return (short)Math.Round(threshold * 10f);
        }
    }

    /// <summary>
    /// "tgra": the rule list of the triggers (see ETAChunk), 16 rules.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TgRAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private TriggerRule[] rules = new TriggerRule[16];

        public virtual int Count
        {
            get { return rules.Length; }
        }

        /// <summary>
        /// A rule of the list; an index past the list throws IndexOutOfRangeException.
        /// </summary>
        public virtual TriggerRule this[int index]
        {
            get { return rules[index]; }
            set { rules[index] = value; }
        }

        /// <summary>Every rule of the list, in order.</summary>
        public TriggerRule[] GetAllRules()
        {
            TriggerRule[] all = new TriggerRule[Count];
            for (int i = 0; i < all.Length; i++)
                all[i] = this[i];
            return all;
        }

        /// <summary>Puts the rules in the list from its start; rules past its end are left out.</summary>
        public void SetAllRules(TriggerRule[] all)
        {
            for (int i = 0; i < all.Length && i < Count; i++)
                this[i] = all[i];
        }
    }

    /// <summary>
    /// "tgrb": 16 rules more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TgRBChunk : TgRAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private TriggerRule[] moreRules = new TriggerRule[16];

        public override int Count
        {
            get { return base.Count + moreRules.Length; }
        }

        public override TriggerRule this[int index]
        {
            get { return index < base.Count ? base[index] : moreRules[index - base.Count]; }
            set
            {
                if (index < base.Count)
                    base[index] = value;
                else
                    moreRules[index - base.Count] = value;
            }
        }
    }

    /// <summary>
    /// "io a": what is fitted to the instrument's serial ports 0 and 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOAChunk
    {
        public SerialModule sComs0;
        public SerialModule sComs1;
    }

    /// <summary>
    /// "io c": adds the AC output: on, +20 dB, low levels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOCChunk : IOAChunk
    {
        private const byte FLAG_ON = 0x01;
        private const byte FLAG_PLUS_20 = 0x02;
        private const byte FLAG_LOW_LEVELS = 0x04;

        private byte acOut;

        public bool ACOutOn
        {
            get { return (acOut & FLAG_ON) != 0; }
            set { acOut = (byte)(value ? acOut | FLAG_ON : acOut & ~FLAG_ON); }
        }

        public bool ACOutPlus20
        {
            get { return (acOut & FLAG_PLUS_20) != 0; }
            set { acOut = (byte)(value ? acOut | FLAG_PLUS_20 : acOut & ~FLAG_PLUS_20); }
        }

        public bool ACOutLowLevels
        {
            get { return (acOut & FLAG_LOW_LEVELS) != 0; }
            set { acOut = (byte)(value ? acOut | FLAG_LOW_LEVELS : acOut & ~FLAG_LOW_LEVELS); }
        }
    }

    /// <summary>
    /// "io d": the same ports and output, a later version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IODChunk : IOCChunk
    {
    }

    /// <summary>
    /// "io e": adds what is fitted to serial port 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOEChunk : IODChunk
    {
        public SerialModule sComs4;
    }

    /// <summary>
    /// "sysa": the instrument: its type name, the user's description, the preamplifier and
    /// microphone fitted (type, serial number), and its storage: the size of each of its eight
    /// partitions (audio, levels ...) and of the files in them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string typeName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string preampType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string preampSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string micType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string micSerial;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsPartitionSize = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsFileSize = new ushort[8];
    }

    /// <summary>
    /// "sysb": the instrument keeps peak levels too (a larger file header).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysBChunk : SysAChunk
    {
    }

    /// <summary>
    /// "sysc": the partition sizes can be set (the audio quota).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysCChunk : SysBChunk
    {
    }

    /// <summary>
    /// "sysd": a later version of the instrument record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysDChunk : SysCChunk
    {
    }

    /// <summary>
    /// "usra" (key "usr", and "Usr" for the second user block): the user's settings: voice tags on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrAChunk
    {
        private byte voiceTagOn;

        public bool VoiceTagOn
        {
            get { return voiceTagOn != 0; }
            set { voiceTagOn = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "usrb": adds the audio quality.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrBChunk : UsrAChunk
    {
        public AudioQuality AudioQuality;
    }

    /// <summary>
    /// "usrc": adds the longest audio recording, in seconds (0: no limit).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrCChunk : UsrBChunk
    {
        public uint maxAudioLength;
    }

    /// <summary>
    /// "usrd": adds the audio kept from before a trigger, in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrDChunk : UsrCChunk
    {
        public uint preTriggerBufferSize;
    }

    /// <summary>
    /// "usre": adds the audio kept from after a trigger, in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrEChunk : UsrDChunk
    {
        public uint postTriggerBufferSize;
    }

    /// <summary>
    /// "msta": the state of the instrument's resources: the preamplifier, the external power
    /// input and the battery (see ResourceState for the codes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MstAChunk
    {
        public uint Preamp;
        public uint ExternalPower;
        public uint BatPower;
    }

    /// <summary>
    /// "powa": four readings of the battery voltage, in mV.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PowAChunk
    {
        public uint Voltage1;
        public uint Voltage2;
        public uint Voltage3;
        public uint Voltage4;
    }

    /// <summary>
    /// "cmia": the state of the WiFi module: the link figure (50 or below: full signal, 100 or
    /// above: none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CmiAChunk
    {
        public ushort wConnectionType;
    }

    /// <summary>
    /// What the modem does when it connects: nothing, or send its address to the cloud
    /// (EmailIp; CloudSetup is the same instruction under its later name).
    /// </summary>
    public enum ModemInstruction : byte
    {
        DoNothing = 0,
        EmailIp = 1,
        CloudSetup = EmailIp,
    }

    /// <summary>
    /// "moda": the modem: the server the instrument reports its address to, three SMS
    /// numbers, the access point and its user.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ModAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string PhoneNumber0;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string PhoneNumber1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string PhoneNumber2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string APN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string APNUser;
    }

    /// <summary>
    /// "modb": adds the access point's password, the firewall (address and mask of who may
    /// connect) and what the modem does when it connects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ModBChunk : ModAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string APNPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string FirewallIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string FirewallMask;
        public ModemInstruction instruction;
    }

    /// <summary>
    /// "rema": the WiFi link for remote access: the instrument's address, net mask and port,
    /// the network's name and password.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RemAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IPAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Netmask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string Port;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string SSID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Password;
    }

    /// <summary>
    /// "remb": adds the gateway.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RemBChunk : RemAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Gateway;
    }

    /// <summary>
    /// "apca": the four times of day at which the instrument calibrates itself, in seconds from
    /// midnight; a day or more is an unused slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ApcAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private uint[] calibrationTime = { 86400, 86400, 86400, 86400 };

        /// <summary>
        /// A copy of the four times; set it to change them (slots not given become unused).
        /// </summary>
        public TimeSpan[] CalibrationTime
        {
            get { return calibrationTime.Select(x => TimeSpan.FromSeconds(x)).ToArray(); }
            set
            {
                for (int i = 0; i < calibrationTime.Length; i++)
                    calibrationTime[i] = i < value.Length ? (uint)value[i].TotalSeconds : 86400;
            }
        }
    }

    /// <summary>
    /// "clka": the instrument's clock (seconds since 1970; 1970 itself: not set).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ClkAChunk
    {
        private uint currentTime;

        public DateTime CurrentTime
        {
            get { return ChunkReader.Epoch.AddSeconds(currentTime); }
            set { currentTime = (uint)(value - ChunkReader.Epoch).TotalSeconds; }
        }
    }

    /// <summary>
    /// "itia": the integrating quick setting and the integrator it stands for (the user
    /// integrators "iua"/"iub" are used with the User setting instead).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ItIAChunk
    {
        public QuickSetting quickSetting;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        private string name;
        private ExchangeRate exchangeRate;
        private TimeWeighting timeWeighting;
        private FrequencyWeighting freqWeighting;
        private float threshold;
        private float criterionLevel;
        private uint criterionTime;

        /// <summary>
        /// Sets the integrator of the chunk from its quick setting: OSHA82 the OSHA PEL, MSHA_PEL
        /// the MSHA PEL, ACGIH the ACGIH and USER_C and USER_D the ISO LAeq integrator. The
        /// other quick settings leave the integrator as it is.
        /// </summary>
        public static void IntegratorsFromQuickSetting(ItIAChunk chunk)
        {
            Integrator integrator;
            switch (chunk.quickSetting)
            {
                case QuickSetting.OSHA82: integrator = Integrator.OSHA_PEL; break;
                case QuickSetting.MSHA_PEL: integrator = Integrator.MSHA_PEL; break;
                case QuickSetting.ACGIH: integrator = Integrator.ACGIH; break;
                case QuickSetting.USER_C:
                case QuickSetting.USER_D: integrator = Integrator.ISO_LAEQ; break;
                default: return;
            }
            chunk.name = integrator.name;
            chunk.exchangeRate = integrator.exchangeRate;
            chunk.timeWeighting = integrator.timeWeighting;
            chunk.freqWeighting = integrator.freqWeighting;
            chunk.threshold = integrator.threshold;
            chunk.criterionLevel = integrator.criterionLevel;
            chunk.criterionTime = (uint)integrator.criterionTime;
        }
    }

    /// <summary>
    /// "recb": adds the back erase: the seconds of levels a pause takes back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecBChunk : RecAChunk
    {
        private ushort backEraseLength;

        public int BackEraseLength
        {
            get { return backEraseLength; }
            set { backEraseLength = (ushort)value; }
        }
    }

    /// <summary>
    /// "calb": the calibration record of a later version (the same values).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalBChunk : CalAChunk
    {
    }

    /// <summary>
    /// "fata": where the instrument's file table stands for each kind of file (levels, audio,
    /// overviews ... ; entry 5 the overview files): the newest sequence number and the oldest
    /// and newest file numbers in it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class FatAChunk
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SequenceInfo
        {
            public uint NewestSequenceNb;
            public uint OldestOrderNb;
            public uint NewestOrderNb;
        }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public SequenceInfo[] FATSequenceInfo = new SequenceInfo[8];
    }

    /// <summary>
    /// The statistical levels of one third-octave band: the seven fixed percentiles (1, 5, 10,
    /// 50, 90, 95, 99) then the custom ones of the "ln3" setting, 16 places in dB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LnData16
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] Ln;
    }

    /// <summary>
    /// "o3la": the statistical levels of the 36 third-octave bands (6.3 Hz to 20 kHz) of a
    /// measurement, band by band.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class O3LAChunk : IEnumerable<LnData16>
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        private LnData16[] bands = new LnData16[36];

        public IEnumerator<LnData16> GetEnumerator()
        {
            return ((IEnumerable<LnData16>)bands).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// "guia": the instrument's display: language, date and time format, the seconds before the
    /// screen dims and before the screen saver, the full and dimmed brightness and the two action
    /// levels (dB) it shows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiAChunk
    {
        public InstrumentLanguage language;
        public DateFormat dateFormat;
        public TimeFormat timeFormat;
        public ushort screenDimTime;
        public ushort screenSaverTime;
        public ushort fullBrightness;
        public ushort dimmedBrightness;
        public ushort actionLevel1;
        public ushort actionLevel2;
    }

    /// <summary>
    /// "guib": adds whether the instrument has yet to be set up (first run).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiBChunk : GuiAChunk
    {
        private byte firstRun;

        public bool FirstRun
        {
            get { return firstRun != 0; }
            set { firstRun = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "guic": adds showing levels with two decimals.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiCChunk : GuiBChunk
    {
        private byte show2DecimalPlaces;

        public bool Show2DecimalPlaces
        {
            get { return show2DecimalPlaces != 0; }
            set { show2DecimalPlaces = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "guid": adds the pause control on the instrument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiDChunk : GuiCChunk
    {
        private byte enablePauseUI;

        public bool EnablePauseUI
        {
            get { return enablePauseUI != 0; }
            set { enablePauseUI = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "guie": adds the tone detection display.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiEChunk : GuiDChunk
    {
        private byte enableToneDetectionUI;

        public bool EnableToneDetectionUI
        {
            get { return enableToneDetectionUI != 0; }
            set { enableToneDetectionUI = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "guif": the display record of a later version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiFChunk : GuiEChunk
    {
    }

    /// <summary>
    /// The "guif" record of the Nova instruments: adds the advanced display mode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiFNovaChunk : GuiFChunk
    {
        private byte advancedMode;

        public bool AdvancedMode
        {
            get { return advancedMode != 0; }
            set { advancedMode = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "at1a" .. "at5a": a trigger in the older format: its name, whether it is active and how
    /// many rules of the rule list are its own. Such triggers are listed but not edited.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ATAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string cName;
        private byte active;
        public byte bTriggerRulesNb;

        public bool Active
        {
            get { return active != 0; }
            set { active = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "alsa": which alarms the instrument raises (preamplifier disconnected or tilted,
    /// windshield removed, batteries low, external power disconnected, case opened, calibration
    /// failed, bad microphone) and how it tells them (SMS, e-mail, a tweet, the software).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AlsAChunk
    {
        private ushort alarms;
        private byte notifications;

        private bool Alarm(int bit) { return (alarms & (1 << bit)) != 0; }
        private void Alarm(int bit, bool value) { alarms = (ushort)(value ? alarms | (1 << bit) : alarms & ~(1 << bit)); }
        private bool Notification(int bit) { return (notifications & (1 << bit)) != 0; }
        private void Notification(int bit, bool value) { notifications = (byte)(value ? notifications | (1 << bit) : notifications & ~(1 << bit)); }

        public bool PreampDisconnected { get { return Alarm(0); } set { Alarm(0, value); } }
        public bool PreampTilted { get { return Alarm(1); } set { Alarm(1, value); } }
        public bool WindshieldRemoved { get { return Alarm(2); } set { Alarm(2, value); } }
        public bool LowBatteries { get { return Alarm(3); } set { Alarm(3, value); } }
        public bool ExternalPowerDisconnected { get { return Alarm(4); } set { Alarm(4, value); } }
        public bool CaseOpened { get { return Alarm(5); } set { Alarm(5, value); } }
        public bool CalibrationFailed { get { return Alarm(6); } set { Alarm(6, value); } }
        public bool BadMicrophone { get { return Alarm(7); } set { Alarm(7, value); } }

        public bool SMSNotification { get { return Notification(0); } set { Notification(0, value); } }
        public bool EmailNotification { get { return Notification(1); } set { Notification(1, value); } }
        public bool TwitterNotification { get { return Notification(2); } set { Notification(2, value); } }
        public bool SoftwareNotification { get { return Notification(3); } set { Notification(3, value); } }
    }

    /// <summary>
    /// "wina": automatic audio recording: on, and for how many seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WinAChunk
    {
        private byte audioEnabled;
        public int AudioDuration;

        public bool AudioEnabled
        {
            get { return audioEnabled != 0; }
            set { audioEnabled = (byte)(value ? 1 : 0); }
        }
    }

    /// <summary>
    /// "dgxa": the instrument's diagnostic mode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DgxAChunk
    {
        private byte diagModeEnabled;

        public bool DiagModeEnabled
        {
            get { return diagModeEnabled != 0; }
            set { diagModeEnabled = (byte)(value ? 1 : 0); }
        }
    }
}
