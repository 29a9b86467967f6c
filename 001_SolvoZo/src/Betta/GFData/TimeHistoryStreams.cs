using System;
using System.Collections.Generic;
using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// The instrument's time-history files (SPL, Leq, Peak, LeqPeak, Octave folders). Layout (a
    /// plain choice, no code shows it): RIFF/WAVE like the audio files, with the instrument's own
    /// chunks beside "fmt " and "data". The "data" chunk holds one sample per storage interval,
    /// its channels interleaved: 16-bit channels are levels as ushort*100, 32-bit channels are
    /// float levels. The "fmt " sample rate is samples per second, so the storage interval is
    /// 1000 / rate milliseconds. The file's revision is the version letter of its sequence
    /// record ("seqa", "seqc", "seqd" ...), and each revision's channels are listed beside the
    /// reader that reads them.
    /// </summary>
    public abstract class TimeHistoryStream : GFWaveStream
    {
        protected TimeHistoryStream()
        {
        }

        protected TimeHistoryStream(Stream input) : base(input)
        {
        }

        protected TimeHistoryStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        /// <summary>The time between samples in milliseconds.</summary>
        public float StorageInterval
        {
            get { return SampleRate > 0 ? 1000f / SampleRate : 0; }
        }

        /// <summary>The version letter of the sequence record, 'a' where the file has none.</summary>
        protected char Revision
        {
            get
            {
                foreach (KeyValuePair<string, byte[]> chunk in RawChunks)
                {
                    if (chunk.Key.StartsWith("seq") && chunk.Key.Length == 4)
                        return char.ToLowerInvariant(chunk.Key[3]);
                }
                return 'a';
            }
        }

        /// <summary>
        /// Reads every sample from the start of the data: channel i goes to channels[i] (a null
        /// list skips its channel). The flags list, where given, takes the raw bits of the last
        /// channel in place of a level.
        /// </summary>
        protected void ReadChannels(List<uint> flags, params List<float>[] channels)
        {
            int width = BytesPerSample;
            int count = ChannelCount;
            if (width != 2 && width != 4)
                throw new IOException("Invalid file format, unsupported sample size");
            if (count != channels.Length + (flags != null ? 1 : 0))
                throw new IOException("Invalid file format, unexpected channel count");

            Position = 0;
            byte[] sample = new byte[width * count];
            while (Read(sample, 0, sample.Length) == sample.Length)
            {
                for (int i = 0; i < channels.Length; i++)
                {
                    if (channels[i] != null)
                        channels[i].Add(width == 2 ? BitConverter.ToUInt16(sample, i * 2) / 100f : BitConverter.ToSingle(sample, i * 4));
                }
                if (flags != null)
                    flags.Add(width == 2 ? BitConverter.ToUInt16(sample, channels.Length * 2) : BitConverter.ToUInt32(sample, channels.Length * 4));
            }
        }
    }

    /// <summary>
    /// An SPL time-history file. Channels: LAeq, SPL, LCeq, auxiliary SPL; revision C adds LZpeak,
    /// LCpeak and a flag word.
    /// </summary>
    public class SplStream : TimeHistoryStream
    {
        public SplStream()
        {
        }

        public SplStream(Stream input) : base(input)
        {
        }

        public SplStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public bool RevC
        {
            get { return Revision >= 'c'; }
        }

        public void ReadLevels(ref List<float> laeq, ref List<float> spl, ref List<float> lceq, ref List<float> aux)
        {
            ReadChannels(null, laeq, spl, lceq, aux);
        }

        public void ReadLevelsC(ref List<float> laeq, ref List<float> spl, ref List<float> lceq, ref List<float> aux, ref List<float> lzpeak, ref List<float> lcpeak, ref List<uint> flags)
        {
            ReadChannels(flags, laeq, spl, lceq, aux, lzpeak, lcpeak);
        }
    }

    /// <summary>An Leq time-history file. Channels: Leq, auxiliary Leq, LAeq, LCeq.</summary>
    public class LeqStream : TimeHistoryStream
    {
        public LeqStream()
        {
        }

        public LeqStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public void ReadLevels(ref List<float> leq, ref List<float> aux, ref List<float> laeq, ref List<float> lceq)
        {
            ReadChannels(null, leq, aux, laeq, lceq);
        }
    }

    /// <summary>A Peak time-history file. Channels: LZpeak, LCpeak.</summary>
    public class PeakStream : TimeHistoryStream
    {
        public PeakStream()
        {
        }

        public PeakStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public void ReadLevels(ref List<float> lzpeak, ref List<float> lcpeak)
        {
            ReadChannels(null, lzpeak, lcpeak);
        }
    }

    /// <summary>
    /// An LeqPeak time-history file. Channels: Leq, auxiliary Leq, LAeq, LCeq, LZpeak, LCpeak;
    /// revision C adds LZeq, LAeq (impulse) and LApeak; revision D adds LAeq,T1 and LAeq,T2.
    /// </summary>
    public class LeqPeakStream : TimeHistoryStream
    {
        public LeqPeakStream()
        {
        }

        public LeqPeakStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public bool RevC
        {
            get { return Revision == 'c'; }
        }

        public bool RevD
        {
            get { return Revision >= 'd'; }
        }

        public void ReadLevels(ref List<float> leq, ref List<float> aux, ref List<float> laeq, ref List<float> lceq, ref List<float> lzpeak, ref List<float> lcpeak)
        {
            ReadChannels(null, leq, aux, laeq, lceq, lzpeak, lcpeak);
        }

        public void ReadLevelsC(ref List<float> leq, ref List<float> aux, ref List<float> laeq, ref List<float> lceq, ref List<float> lzpeak, ref List<float> lcpeak,
            ref List<float> lzeq, ref List<float> laeqI, ref List<float> lapeak)
        {
            ReadChannels(null, leq, aux, laeq, lceq, lzpeak, lcpeak, lzeq, laeqI, lapeak);
        }

        public void ReadLevelsD(ref List<float> leq, ref List<float> aux, ref List<float> laeq, ref List<float> lceq, ref List<float> lzpeak, ref List<float> lcpeak,
            ref List<float> lzeq, ref List<float> laeqI, ref List<float> lapeak, ref List<float> laeqT1, ref List<float> laeqT2)
        {
            ReadChannels(null, leq, aux, laeq, lceq, lzpeak, lcpeak, lzeq, laeqI, lapeak, laeqT1, laeqT2);
        }
    }

    /// <summary>
    /// An Octave time-history file: per sample the 10 octave-band levels as floats, then, where
    /// the file has them (46 channels), the 36 third-octave-band levels. Revisions D and E keep
    /// levels without the overload sign.
    /// </summary>
    public class OctaveStream : TimeHistoryStream
    {
        private const int OCTAVE_BANDS = 10;
        private const int THIRD_OCTAVE_BANDS = 36;

        public OctaveStream()
        {
        }

        public OctaveStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public bool RevDE
        {
            get { return Revision == 'd' || Revision == 'e'; }
        }

        public bool HasThirdOctaveTimeHistory
        {
            get { return ChannelCount == OCTAVE_BANDS + THIRD_OCTAVE_BANDS; }
        }

        /// <summary>The octave levels, 4 bytes (a float) a band, 10 bands a sample.</summary>
        public byte[] ReadData()
        {
            return ReadBands(0, OCTAVE_BANDS);
        }

        /// <summary>The third-octave levels, 4 bytes (a float) a band, 36 bands a sample.</summary>
        public byte[] ReadThirdData()
        {
            return ReadBands(OCTAVE_BANDS, THIRD_OCTAVE_BANDS);
        }

        private byte[] ReadBands(int first, int count)
        {
            int sampleSize = ChannelCount * 4;
            if (BytesPerSample != 4 || first + count > ChannelCount)
                throw new IOException("Invalid file format, unexpected octave layout");
            List<byte> result = new List<byte>();
            byte[] sample = new byte[sampleSize];
            Position = 0;
            while (Read(sample, 0, sampleSize) == sampleSize)
            {
                for (int i = first * 4; i < (first + count) * 4; i++)
                    result.Add(sample[i]);
            }
            return result.ToArray();
        }
    }
}
