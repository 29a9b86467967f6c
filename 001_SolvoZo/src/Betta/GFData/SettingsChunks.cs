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
            if (eDataType == LNDataType.Equivalent)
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
                && (eDataType == LNDataType.Equivalent || eDataTypeTime == other.eDataTypeTime);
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
}
