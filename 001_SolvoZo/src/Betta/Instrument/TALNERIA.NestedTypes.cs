/*
 * Adds TALNERIA's nested status helpers: Info2 converts raw modem, GPS, memory, microphone and
 * case fields into the shared status objects. The file also declares the file-transfer states, a
 * download task record and a progress callback type.
 */
using System;
using SolvoZo.Betta.Data;
using SolvoZo.API;

namespace SolvoZo.Betta.Instrument
{
    internal partial class TALNERIA : SLM, IInstrument
    {
        internal partial class Info2
        {
            internal WirelessCommunicationStatus GetModemState()
            {
                String mnoName = "";
                // Connection types 0 to 3 map to named technologies; any other value reports
                // Unknown.
                switch (modemConnType)
                {
                    case 0:
                        mnoName = "GPRS";
                        break;
                    case 1:
                        mnoName = "EGPRS";
                        break;
                    case 2:
                        mnoName = "WCDMA";
                        break;
                    case 3:
                        mnoName = "UMTS";
                        break;
                    default:
                        mnoName = "Unknown";
                        break;
                }

                int signalStrength = 0;
                // Raw strength is scaled from 0–31 to a percentage and truncated, so 15 gives
                // 15/31*100 ≈ 48.4, stored as 48; a raw value of 99 leaves 0.
                if (modemSignalStrength != 99)
                    signalStrength = (int)((modemSignalStrength / 31f) * 100f);

                // The modem status is always built with true as its first argument.
                return new WirelessCommunicationStatus(true, mnoName, signalStrength);
            }

            internal GpsStatus GetGPSState()
            {
                // The fix type is always Unknown; latitude and longitude are converted to decimal,
                // and hdop is passed through.
                return new GpsStatus(GpsStatus.FixTypeEnum.Unknown, 0, new GpsPosition((decimal)latitude, (decimal)longitude, 0,
                                                                                  hdop));
            }

            internal MemoryStatus GetMemoryState()
            {
                // Used space is passed as 100 minus the free values, so memoryFree 30 gives 70;
                // both time spans are always zero.
                return new MemoryStatus(measCount, 100 - memoryFree, TimeSpan.Zero, 100 - audioFree, TimeSpan.Zero);
            }

            internal MicrophoneStatus GetMicrophoneState()
            {
                // Microphone state is built only when all three readings are known; otherwise a
                // default status is returned. The vertical flag is passed inverted.
                if (preampConnected.HasValue && preampVertical.HasValue && windshieldFitted.HasValue)
                {
                    return new MicrophoneStatus(preampConnected.Value, !preampVertical.Value, windshieldFitted.Value);
                }

                return new MicrophoneStatus();
            }

            internal bool GetCaseOpen()
            {
                // An unknown case state counts as closed.
                return caseOpen.HasValue && caseOpen.Value;
            }
        }

        protected enum FileTransferState
        {
            InProgress,
            NotFound,
            Error,
            OK,
            OKBusy,
            SeqFix
        }
        /// <summary>
        /// Groups a download type with measurement numbers and their sub-numbers.
        /// </summary>
        private struct DownloadTask
        {
            public string type;
            public int[] measurements;
            public int[] subNumbers;
        }
        public delegate void ProgressDelegate(float progress);
    }
}
