using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.GFData
{
    // The records of a measurement's overview (overall results) as the instrument writes them.
    // Layouts: see ChunkReader. Levels are floats in dB; times are seconds since 1970.

    /// <summary>
    /// "seqa": the sequence (measurement run) a file or overview record belongs to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqAChunk
    {
        /// <summary>The file was closed normally.</summary>
        public const uint FILE_STATUS_OK = 1;
        /// <summary>The measurement was aborted; the file holds what was measured up to then.</summary>
        public const uint FILE_STATUS_ABORTED = 2;

        private uint startTime;
        /// <summary>Seconds.</summary>
        public uint duration;
        public uint sequenceNumber;
        /// <summary>Number of the file within the sequence.</summary>
        public uint subNumber;
        /// <summary>FILE_STATUS_OK, FILE_STATUS_ABORTED, or another value while the file is still being written.</summary>
        public uint fileStatus;

        public DateTime StartTime { get { return ChunkReader.Epoch.AddSeconds(startTime); } }
        public bool FileOK { get { return fileStatus == FILE_STATUS_OK; } }
        public bool FileAborted { get { return fileStatus == FILE_STATUS_ABORTED; } }
    }

    /// <summary>
    /// "seqb": adds the integration duration (seconds) of the measurement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqBChunk : SeqAChunk
    {
        private uint integrationDuration;

        public uint IntegrationDuration { get { return integrationDuration; } }
    }

    /// <summary>
    /// "seqc": adds the measurement number the instrument shows to the user.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqCChunk : SeqBChunk
    {
        private ushort measurementNumber;

        public int MeasurementNumber { get { return measurementNumber; } }
    }

    /// <summary>
    /// "cala": the calibration in force: dates of the last user and factory calibration, the
    /// level of the calibrator and the gain the calibration set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalAChunk
    {
        private uint lastUserCalibration;
        private uint lastFactoryCalibration;
        /// <summary>Level of the calibrator in dB.</summary>
        public float expectedCalLevel;
        /// <summary>Linear gain; 20 * log10(gain) is the offset in dB.</summary>
        public float calGain;
        /// <summary>Sensitivity of the microphone in dB (re 1 V/Pa), with which audio is played back at its level.</summary>
        public float micSensitivity;

        public DateTime LastUserCalibration { get { return ChunkReader.Epoch.AddSeconds(lastUserCalibration); } }
        public DateTime LastFactoryCalibration { get { return ChunkReader.Epoch.AddSeconds(lastFactoryCalibration); } }
    }

    /// <summary>
    /// "spoa": overall maximum and minimum sound pressure levels, frequency weightings A, C, Z
    /// and time weightings F, S, I.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOAChunk
    {
        public float lAFMax, lCFMax, lZFMax, lASMax, lCSMax, lZSMax, lAIMax, lCIMax, lZIMax;
        public float lAFMin, lCFMin, lZFMin, lASMin, lCSMin, lZSMin, lAIMin, lCIMin, lZIMin;
    }

    /// <summary>
    /// "spob": adds the overload flag (non zero: the input overloaded during the measurement).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOBChunk : SpOAChunk
    {
        private byte overload;

        public bool Overload { get { return overload != 0; } }
    }

    /// <summary>
    /// "lnoa": the overall statistical levels (Ln) of the first Ln setting: the seven fixed
    /// percentiles (1, 5, 10, 50, 90, 95, 99) and the seven custom ones of the LnAChunk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public float[] Set1Fixed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public float[] Set1Custom;
    }

    /// <summary>
    /// "lnob": adds the statistical levels of the second Ln setting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOBChunk : LnOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public float[] Set2Fixed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public float[] Set2Custom;
    }

    /// <summary>
    /// "lqoa": overall equivalent levels: LAeq, LCeq, LZeq, the Leq of the second and third
    /// integrator, and the seconds each of those two spent above its maximum flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOAChunk
    {
        public float lAeq1, lCeq1, lZeq1, leq2, leq3;
        private uint maxCount2;
        private uint maxCount3;

        public int MaxCount2 { get { return (int)maxCount2; } }
        public int MaxCount3 { get { return (int)maxCount3; } }
    }

    /// <summary>
    /// "lqob": adds the impulse weighted LAeq.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOBChunk : LqOAChunk
    {
        public float lAeqI;
    }

    /// <summary>
    /// "lqoc": adds the Taktmaximal levels (3 and 5 second clocks, from the I and F weighted level).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOCChunk : LqOBChunk
    {
        public float lATM3Ieq, lATM5Ieq, lATM3Feq, lATM5Feq;
    }

    /// <summary>
    /// "pkoa": overall C and Z weighted peak levels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOAChunk
    {
        public float lCPeak, lZPeak;
    }

    /// <summary>
    /// "pkob": adds the A weighted peak level.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOBChunk : PkOAChunk
    {
        public float lAPeak;
    }

    /// <summary>
    /// "ocoa": overall Leq of the ten octave bands, 31.5 Hz to 16 kHz.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OcOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public float[] leq;
    }

    /// <summary>
    /// "oc3a": overall Leq of the 31 third-octave bands, 20 Hz to 20 kHz.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class Oc3AChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public float[] leq;
    }

    /// <summary>
    /// "orda": the order (partition) settings of the measurement: slots 0 to 2 weighting,
    /// settings and level; slot 3 the octave order, slot 4 the octave order when a
    /// third-octave spectrum is measured too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OrdAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] Partition;
    }

    /// <summary>
    /// "weta": weather station readings: the values at the end of the measurement and the
    /// minima and maxima over it. Wind speed in cm/s, direction in degrees, temperature in
    /// 0.1 °C, humidity in 0.1 %, pressure in 0.1 mbar, rainfall in 0.1 mm.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WetAChunk
    {
        public WeatherBasic basic;
        public WeatherMinMax minmax;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WeatherBasic
        {
            public ushort wWindSpeed;
            public ushort wWindDirection;
            public short wTemperature;
            public ushort wHumidity;
            public ushort wPressure;
            public ushort wRainfall;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WeatherMinMax
        {
            public ushort wWindSpeedLow;
            public ushort wWindSpeedHigh;
            public short wTemperatureLow;
            public short wTemperatureHigh;
            public ushort wPressureLow;
            public ushort wPressureHigh;
            public ushort wHumidityLow;
            public ushort wHumidityHigh;
        }
    }

    /// <summary>
    /// "maoa": overall maxima of the two moving averages (LeqT1, LeqT2) and the times, in
    /// seconds from the start, at which they and LASMax occurred.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MaOAChunk
    {
        public float LeqT1Max;
        public float LeqT2Max;
        public uint LeqT1MaxTime;
        public uint LeqT2MaxTime;
        public uint LASMaxTime;
    }

    /// <summary>
    /// "taga": flags of a measurement file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagAChunk
    {
        public const uint FLAG_FINISHED = 0x01;
        public const uint FLAG_AUDIO = 0x02;
        public const uint FLAG_VOICE_TAG = 0x04;
        public const uint FLAG_CONTINUES = 0x08;

        public uint flags;

        /// <summary>The measurement was stopped; until then its overview is not final.</summary>
        public bool IsMeasurementFinished { get { return (flags & FLAG_FINISHED) != 0; } }
        /// <summary>Audio was recorded with the measurement.</summary>
        public bool IsMeasurementAudio { get { return (flags & FLAG_AUDIO) != 0; } }
        /// <summary>The audio is a voice tag, not measurement audio.</summary>
        public bool IsVoiceTag { get { return (flags & FLAG_VOICE_TAG) != 0; } }
        /// <summary>The audio goes on in the next file.</summary>
        public bool Continues { get { return (flags & FLAG_CONTINUES) != 0; } }
    }

    /// <summary>
    /// "ipia": the preamplifier and microphone fitted: types, serial numbers, the level of its
    /// calibrator and its factory responses (white noise and free field, per third-octave band,
    /// in 0.01 dB).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IpiAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string preampType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string preampSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string microphoneType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string microphoneSerial;
        public float expectedCalLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public short[] factoryWhiteNoiseResponse;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public short[] factoryFreeFieldResponse;
    }

    /// <summary>
    /// "posa": where the measurement was made, from the instrument's GPS: latitude and
    /// longitude in 1e-7 degrees, altitude in cm, horizontal dilution of precision in tenths
    /// (0: no fix).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PosAChunk
    {
        private int latitude;
        private int longitude;
        private int altitude;
        private ushort horizontalDop;

        public GpsPosition Position
        {
            get { return new GpsPosition(latitude / 10000000m, longitude / 10000000m, altitude / 100m, horizontalDop / 10f); }
        }
    }

    /// <summary>
    /// "icra": a calibration of the preamplifier: when (seconds since 1970), which kind, how it
    /// ended, the temperature (°C), the offset it measured (dB) and the white-noise response
    /// it measured per third-octave band (0.01 dB).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IcrAChunk
    {
        private uint time;
        public CalibrationType calibrationType;
        public ResourceState calibrationStatus;
        private float temperature;
        private float measuredOffset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public short[] whiteNoiseResponse;

        public DateTime Time { get { return ChunkReader.Epoch.AddSeconds(time); } }
        public float Temperature { get { return temperature; } }
        public float MeasuredOffset { get { return measuredOffset; } }
    }

    /// <summary>
    /// "snsa": a sensor block. Nothing reads its values; the data is kept as it came.
    /// </summary>
    public class SnsAChunk : IChunkData
    {
        public byte[] Data { get; private set; }

        public void Parse(byte[] data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// A record that holds a run of chunks (see ChunkReader), by key.
    /// </summary>
    public abstract class ChunkContainer : IChunkData
    {
        public Dictionary<string, object> Chunks { get; private set; }

        public virtual void Parse(byte[] data)
        {
            Chunks = ChunkReader.ReadChunks(data);
        }
    }

    /// <summary>
    /// "ovsa": settings record of an overview file. It holds the settings chunks ("cal", "ln ",
    /// "ln2", "it2", "it3", "ton", "mov") in force for the measurement records after it.
    /// </summary>
    public class OvsAChunk : ChunkContainer
    {
    }

    /// <summary>
    /// "ovra": one measurement's results: its sequence ("seq", required) and the overall chunks
    /// ("spo", "lno", "lqo", "pko", "oco", "oc3", "pos", "sns", "tag", "ord", "wet", "mao").
    /// </summary>
    public class OvrAChunk : ChunkContainer
    {
        public SeqAChunk Sequence { get; private set; }

        public override void Parse(byte[] data)
        {
            base.Parse(data);
            object sequence;
            if (!Chunks.TryGetValue("seq", out sequence) || !(sequence is SeqAChunk))
                throw new System.IO.IOException("Invalid file format, overview record without sequence chunk");
            Sequence = (SeqAChunk)sequence;
        }
    }

    /// <summary>
    /// "ovca": a calibration record: "cal", and the preamplifier calibration ("icr") with the
    /// preamplifier information ("ipi").
    /// </summary>
    public class OvcAChunk : ChunkContainer
    {
    }
}
