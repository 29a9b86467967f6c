using System;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    // The records of the instrument's event files and alarm log (see RecordStream). Layouts: see
    // ChunkReader. Levels are in 0.01 dB; times are seconds since 1970.

    /// <summary>
    /// "evra": one event a trigger caught: its overall results ("evo") and, where the trigger
    /// kept it, its time history ("eth").
    /// </summary>
    public class EvrAChunk : ChunkContainer
    {
    }

    /// <summary>
    /// "evoa": the overall results of an event: when it started and how long it lasted, which
    /// trigger (templateID, 0 to 11) caught it, the audio recorded with it (sequences and
    /// files from start to end) and the pre-trigger length (s), overload, the maximum,
    /// equivalent and peak levels, the third-octave spectrum (36 bands, 6.3 Hz to 20 kHz), the
    /// weather and the kind of time history kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class EvoAChunk
    {
        private const byte FLAG_AUDIO = 0x01;
        private const byte FLAG_OVERLOAD = 0x02;

        private uint startTime;
        private uint duration;
        public byte templateID;
        private byte flags;
        public uint audioSeqStart;
        public uint audioSeqEnd;
        public uint audioOrdStart;
        public uint audioOrdEnd;
        public uint preBufferSize;
        public short lAFMax, lCFMax, lZFMax, lASMax, lCSMax, lZSMax, lAIMax, lCIMax, lZIMax;
        public short lAeq, lCeq, lZeq, lCPeak, lZPeak;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        private short[] thirdOctave;
        public WetAChunk.WeatherBasic weather;
        /// <summary>The data type of the time history ("LAF", "LAeq" ...).</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string timeHistoryType;

        public DateTime StartTime { get { return ChunkReader.Epoch.AddSeconds(startTime); } }
        public TimeSpan Duration { get { return TimeSpan.FromSeconds(duration); } }
        public bool IsAudioRecording { get { return (flags & FLAG_AUDIO) != 0; } }
        public bool Overload { get { return (flags & FLAG_OVERLOAD) != 0; } }

        /// <summary>The third-octave levels in dB.</summary>
        public float[] ThirdOctave
        {
            get { return Array.ConvertAll(thirdOctave, x => x / 100f); }
        }
    }

    /// <summary>
    /// "etha": the time history of an event: its levels in 0.01 dB, as many as the record holds.
    /// </summary>
    public class EthAChunk : IChunkData
    {
        public short[] Values { get; private set; }

        public void Parse(byte[] data)
        {
            Values = new short[data.Length / 2];
            Buffer.BlockCopy(data, 0, Values, 0, Values.Length * 2);
        }
    }

    /// <summary>
    /// The alarms of the instrument, as flags.
    /// </summary>
    [Flags]
    public enum AlarmType : uint
    {
        None = 0,
        BatteryLow = 0x01,
        ExternalPowerLost = 0x02,
        MemoryFull = 0x04,
        CaseOpen = 0x08,
        PreampDisconnected = 0x10,
        CalibrationFailed = 0x20,
    }

    /// <summary>
    /// "alma": a change of the instrument's alarms at Time: which alarms changed and which are
    /// now on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AlmAChunk
    {
        private uint time;
        public AlarmType changedAlarms;
        public AlarmType alarms;

        public DateTime Time { get { return ChunkReader.Epoch.AddSeconds(time); } }
    }

    /// <summary>
    /// "exca": an exception the instrument's firmware raised: when, its message and the code
    /// address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ExcAChunk
    {
        private uint time;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        private string message;
        public uint address;

        public DateTime Time { get { return ChunkReader.Epoch.AddSeconds(time); } }
        public string Message { get { return message; } }
    }
}
