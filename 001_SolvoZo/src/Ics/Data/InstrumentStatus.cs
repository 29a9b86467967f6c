/*
 * Carries three flags for an instrument's measurement and audio recording state; ToString writes
 * each flag as a name and value on its own line.
 */
using System.Text;

namespace SolvoZo.Ics.Data
{
    public class InstrumentStatus
    {
        public bool IsMeasuringData { get; set; }
        public bool IsMeasurmentPaused { get; set; }
        public bool IsRecordingAudio { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("IsMeasuringData: " + IsMeasuringData);
            sb.AppendLine("IsMeasurmentPaused: " + IsMeasurmentPaused);
            sb.AppendLine("IsRecordingAudio: " + IsRecordingAudio);
            return sb.ToString();
        }
    }
}
