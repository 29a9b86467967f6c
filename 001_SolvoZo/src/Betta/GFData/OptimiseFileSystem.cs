using System;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Plans the instrument's storage partitions (written for the CR100 settings screen, which
    /// names it). The "sys" chunk gives each of the eight partitions a size in files and a file
    /// size in KiB, out of 1022 quota units in all. Partition 0 holds audio, 1 to 4 the time
    /// history (Spl, Leq or LeqPeak, Peak or Oct, Oct) with the record sizes TALNERIA uses when it
    /// works out the time remaining; the other partitions keep their size.
    /// OptimiseTime gives partition 0 the audio quota and shares the rest among the used time
    /// history partitions so that they all last equally long.
    /// </summary>
    public class OptimiseFileSystem
    {
        private const int TotalQuota = 1022;
        private const int FirstHistoryPartition = 1;
        private const int LastHistoryPartition = 4;

        private readonly ushort[] quota = new ushort[8];
        private readonly ushort[] fileSize = new ushort[8];
        private readonly bool[] used = new bool[8];
        private readonly int[] sampleSize = new int[8];
        private readonly int headerSize;

        public OptimiseFileSystem(SettingsStream settings)
        {
            SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
            Array.Copy(sys.fsPartitionSize, quota, quota.Length);
            Array.Copy(sys.fsFileSize, fileSize, fileSize.Length);
            for (int partition = 0; partition < used.Length; partition++)
                used[partition] = quota[partition] > 0 && fileSize[partition] > 0;

            bool peak = sys is SysBChunk;
            bool band3 = settings.Chunks.ContainsKey("cap") && ((CapAChunk)settings.Chunks["cap"]).octave.HasFlag(CapOctaveModes.Band3);
            headerSize = peak ? 3 * 1024 : 2048;
            sampleSize[1] = 16;
            sampleSize[2] = peak ? 24 : 16;
            sampleSize[3] = peak ? (band3 ? 0 : 64) : 8;
            sampleSize[4] = peak ? (band3 ? 192 : 0) : 64;
            AudioQuota = quota[0];
            AudioQuality = AudioQuality.CD;
            TimeHistoryRate = 1;
        }

        public ushort AudioQuota { get; set; }

        public AudioQuality AudioQuality { get; set; }

        /// <summary>Time history samples per second.</summary>
        public float TimeHistoryRate { get; set; }

        /// <summary>Seconds of one timed measurement; 0 when measurements are not timed.</summary>
        public int TimedMeasurementDuration { get; set; }

        public ushort[] GetQuota
        {
            get { return quota; }
        }

        public bool[] Used
        {
            get { return used; }
        }

        /// <summary>
        /// How many timed measurements fit in the time history partitions: the shortest used
        /// partition decides.
        /// </summary>
        public float TimedMeasurementsCount
        {
            get
            {
                if (TimedMeasurementDuration <= 0)
                    return 0;
                double shortest = double.MaxValue;
                for (int partition = FirstHistoryPartition; partition <= LastHistoryPartition; partition++)
                {
                    if (IsHistory(partition))
                        shortest = Math.Min(shortest, CalculatePartitionDuration(partition).TotalSeconds);
                }
                return shortest == double.MaxValue ? 0 : (float)Math.Floor(shortest / TimedMeasurementDuration);
            }
        }

        public void OptimiseTime()
        {
            quota[0] = AudioQuota;
            int rest = TotalQuota - AudioQuota;
            double filesPerSecond = 0;
            for (int partition = 1; partition < quota.Length; partition++)
            {
                if (IsHistory(partition))
                    filesPerSecond += 1 / SecondsPerFile(partition);
                else
                    rest -= quota[partition];
            }
            if (filesPerSecond <= 0 || rest <= 0)
                return;

            // Equal duration T for every partition: files = T / secondsPerFile, summing to rest.
            double seconds = rest / filesPerSecond;
            for (int partition = FirstHistoryPartition; partition <= LastHistoryPartition; partition++)
            {
                if (IsHistory(partition))
                    quota[partition] = (ushort)Math.Max(1, Math.Floor(seconds / SecondsPerFile(partition)));
            }
        }

        public TimeSpan CalculatePartitionDuration(int partition)
        {
            if (!used[partition] || (partition > 0 && !IsHistory(partition)))
                return TimeSpan.Zero;
            return TimeSpan.FromSeconds(quota[partition] * SecondsPerFile(partition));
        }

        private bool IsHistory(int partition)
        {
            return partition >= FirstHistoryPartition && partition <= LastHistoryPartition && used[partition] && sampleSize[partition] > 0;
        }

        private double SecondsPerFile(int partition)
        {
            double bytesPerSecond;
            if (partition == 0)
                bytesPerSecond = AudioBytesPerSecond();
            else if (partition >= 3)
                bytesPerSecond = sampleSize[partition] * Math.Min(TimeHistoryRate, 16f);
            else
                bytesPerSecond = sampleSize[partition] * TimeHistoryRate;
            return Math.Max(0, fileSize[partition] * 1024 - headerSize) / bytesPerSecond;
        }

        /// <summary>
        /// 16 bit samples: Voice 16 kHz mono, HiFi 96 kHz stereo (as TALNERIA counts them), CD
        /// 44.1 kHz stereo, the compressed (ADPCM) quality 4 bits a sample at 48 kHz stereo.
        /// </summary>
        private double AudioBytesPerSecond()
        {
            switch (AudioQuality)
            {
                case AudioQuality.Voice:
                    return 2 * 16000;
                case AudioQuality.Compressed:
                    return 48000;
                case AudioQuality.Standard:
                    return 4 * 96000;
                default:
                    return 4 * 44100;
            }
        }
    }
}
