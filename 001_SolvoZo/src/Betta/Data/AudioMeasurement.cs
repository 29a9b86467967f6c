using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// An audio record: the wave file recorded from Start to End.
    /// </summary>
    [Serializable]
    public class AudioMeasurement : Measurement
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string WaveFileName { get; set; }

        public AudioMeasurement(DateTime start, DateTime end, string waveFileName)
        {
            TypeName = "Audio";
            Start = start;
            End = end;
            WaveFileName = waveFileName;
        }
    }
}
