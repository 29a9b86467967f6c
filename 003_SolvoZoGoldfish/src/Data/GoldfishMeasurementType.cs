using SolvoZo.Betta.Data;
using System;

namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// Flags enumaration for measurement types.
    /// </summary>
    [Flags]
    public enum GoldfishMeasurementType
    {
        /// <summary> The input was a basic level measurement </summary>
        BasicFlag            = 0x0001,
        /// <summary> The input was an octave spectra </summary>
        OctaveFlag           = 0x0002,
        /// <summary> The input was an third octave spectra </summary>
        ThirdOctaveFlag      = 0x0004,
        /// <summary> The input was a dosimeter noise badge </summary>
        doseBadgeFlag        = 0x0008,
        /// <summary> The input was a dosimeter noise badge from a NoiseBadge 2 </summary>
        doseBadge2Flag       = 0x0010,
        /// <summary> A flag indicating the audio was also imported. </summary>
        AudioFlag            = 0x0020,

        /// <summary>
        /// Every combined kind includes BasicFlag, so HasFlag(BasicFlag) holds for all of them. For
        /// example, OctaveAudio is 0x0023.
        /// </summary>
        Basic                = 0x0001,
        Octave               = 0x0002 | 0x0001,
        ThirdOctave          = 0x0004 | 0x0001,
        Audio                = 0x0020 | 0x0001,
        OctaveAudio          = 0x0020 | 0x0002 | 0x0001,
        ThirdOctaveAudio     = 0x0020 | 0x0004 | 0x0001,
        doseBadge            = 0x0008 | 0x0001,
        doseBadge2           = 0x0010 | 0x0001,
        doseBadge2Octave     = 0x0010 | 0x0002 | 0x0001,

        /// <summary>
        /// NoisePen has the same value as doseBadge2 (0x0011), so the two compare equal and cannot
        /// be told apart when read back.
        /// </summary>
        NoisePen             = 0x0010 | 0x0001,

        /// <summary>
        /// The kinds the group view (SlmFrequency, Nrt) and the measurement view (Broadband,
        /// Calculable) scan for band values: those stored with octave bands (Octave, OctaveAudio,
        /// doseBadge2Octave) and with third octave bands (ThirdOctave, ThirdOctaveAudio).
        /// </summary>
        SlmFrequency         = OctaveFlag,
        Nrt                  = ThirdOctaveFlag,
        Broadband            = OctaveFlag,
        Calculable           = ThirdOctaveFlag,

        /// <summary> The kinds stored with audio (Audio, OctaveAudio, ThirdOctaveAudio). </summary>
        AttendedLogfile      = AudioFlag,

        /// <summary> The dose badge measurement under the name the report checks use. </summary>
        NoiseDoseBadge       = doseBadge,

        /// <summary>
        /// The kinds below are one flag each: an archived measurement, an air blast (overall and
        /// octave), a statistics measurement, the optimisation and the noise monitoring kinds,
        /// and the raw data of octave and third octave bands.
        /// </summary>
        Archive              = 0x0800,
        AirBlast             = 0x1000,
        AirBlastOctave       = 0x2000,
        Statistic            = 0x4000,
        Optimization         = 0x8000,
        NoiseMonitoringMultiple = 0x10000,
        AircraftNoiseMonitoring = 0x20000,
        RawData_1Octave      = 0x40000,
        RawData_1Third       = 0x80000
    }
}
