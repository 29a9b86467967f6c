using System;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// What an instrument reports about its peripherals: power, memory, GPS, the two wireless
    /// modules, the wired network module and the microphone. A part the instrument does not
    /// report stays at its blank status, whose IsSupported is false.
    /// </summary>
    public class PeripheralStatus
    {
        public PeripheralStatus()
            : this(new PowerStatus())
        {
        }

        public PeripheralStatus(PowerStatus power)
            : this(power, new MemoryStatus())
        {
        }

        public PeripheralStatus(PowerStatus power, MemoryStatus memory)
            : this(power, memory, new GpsStatus(), new WirelessCommunicationStatus(), new MicrophoneStatus())
        {
        }

        public PeripheralStatus(PowerStatus power, MemoryStatus memory, GpsStatus gps, WirelessCommunicationStatus modem, MicrophoneStatus microphone)
            : this(power, memory, gps, modem, new WirelessCommunicationStatus(), new CommunicationStatus(), microphone, false)
        {
        }

        public PeripheralStatus(PowerStatus power, MemoryStatus memory, GpsStatus gps, WirelessCommunicationStatus modem, WirelessCommunicationStatus wiFi,
            CommunicationStatus ethernet, MicrophoneStatus microphone, bool isCaseOpen)
        {
            Power = power;
            Memory = memory;
            Gps = gps;
            Modem = modem;
            WiFi = wiFi;
            Ethernet = ethernet;
            Microphone = microphone;
            IsCaseOpen = isCaseOpen;
        }

        public PowerStatus Power { get; set; }
        public MemoryStatus Memory { get; set; }
        public GpsStatus Gps { get; set; }
        public WirelessCommunicationStatus Modem { get; set; }
        public WirelessCommunicationStatus WiFi { get; set; }
        public CommunicationStatus Ethernet { get; set; }
        public MicrophoneStatus Microphone { get; set; }
        public bool IsCaseOpen { get; set; }
    }

    /// <summary>
    /// Battery and external supply. The blank status (no arguments) means the instrument does not
    /// report its power.
    /// </summary>
    public class PowerStatus
    {
        public PowerStatus()
        {
        }

        /// <param name="isBatteryCharging">The internal battery is being charged.</param>
        /// <param name="isOnExternalPower">Powered from the mains or USB.</param>
        /// <param name="isOnExternalBattery">Powered from an external battery pack.</param>
        /// <param name="batteryLevel">Internal battery charge in percent.</param>
        /// <param name="externalVoltage">Voltage of the external supply in volts.</param>
        public PowerStatus(bool isBatteryCharging, bool isOnExternalPower, bool isOnExternalBattery, int batteryLevel, float externalVoltage)
        {
            IsSupported = true;
            IsBatteryCharging = isBatteryCharging;
            IsOnExternalPower = isOnExternalPower;
            IsOnExternalBattery = isOnExternalBattery;
            BatteryLevel = batteryLevel;
            ExternalVoltage = externalVoltage;
        }

        public bool IsSupported { get; set; }
        public bool IsBatteryCharging { get; set; }
        public bool IsOnExternalPower { get; set; }
        public bool IsOnExternalBattery { get; set; }
        public int BatteryLevel { get; set; }
        public float ExternalVoltage { get; set; }
    }

    /// <summary>
    /// Storage use in percent and the recording time left, for measurements and for audio.
    /// </summary>
    public class MemoryStatus
    {
        public MemoryStatus()
        {
        }

        public MemoryStatus(int measurementCount, float measurementUsed, TimeSpan timeRemaining)
            : this(measurementCount, measurementUsed, timeRemaining, 0f, TimeSpan.Zero)
        {
        }

        public MemoryStatus(int measurementCount, float measurementUsed, TimeSpan timeRemaining, float audioUsed, TimeSpan audioTimeRemaining)
        {
            IsSupported = true;
            MeasurementCount = measurementCount;
            MeasurementUsed = measurementUsed;
            TimeRemaining = timeRemaining;
            AudioUsed = audioUsed;
            AudioTimeRemaining = audioTimeRemaining;
        }

        public bool IsSupported { get; set; }
        public int MeasurementCount { get; set; }
        public float MeasurementUsed { get; set; }
        public TimeSpan TimeRemaining { get; set; }
        public float AudioUsed { get; set; }
        public TimeSpan AudioTimeRemaining { get; set; }
    }

    /// <summary>
    /// The GPS receiver: the kind of fix it has, the satellites it sees and the position. The
    /// blank status has no fix and no position.
    /// </summary>
    public class GpsStatus
    {
        public enum FixTypeEnum
        {
            NoFix,
            Unknown,
        }

        public GpsStatus()
        {
            FixType = FixTypeEnum.NoFix;
        }

        public GpsStatus(FixTypeEnum fixType, int satellites, GpsPosition location)
        {
            IsSupported = true;
            FixType = fixType;
            Satellites = satellites;
            Location = location;
        }

        public bool IsSupported { get; set; }
        public FixTypeEnum FixType { get; set; }
        public int Satellites { get; set; }
        public GpsPosition Location { get; set; }
    }

    /// <summary>
    /// A modem or WiFi module: its connection type ("UMTS", "WiFi" ...) and signal quality in percent.
    /// </summary>
    public class WirelessCommunicationStatus
    {
        public WirelessCommunicationStatus()
        {
            ConnectionType = "Unknown";
        }

        public WirelessCommunicationStatus(bool isSupported, string connectionType, int signalQuality)
        {
            IsSupported = isSupported;
            ConnectionType = connectionType;
            SignalQuality = signalQuality;
        }

        public bool IsSupported { get; set; }
        public string ConnectionType { get; set; }
        public int SignalQuality { get; set; }
    }

    /// <summary>
    /// A wired communication module (Ethernet).
    /// </summary>
    public class CommunicationStatus
    {
        public CommunicationStatus()
        {
        }

        public CommunicationStatus(bool isSupported)
        {
            IsSupported = isSupported;
        }

        public bool IsSupported { get; set; }
    }

    /// <summary>
    /// The microphone and preamplifier: connected, tilted from the vertical, windshield fitted.
    /// </summary>
    public class MicrophoneStatus
    {
        public MicrophoneStatus()
        {
        }

        public MicrophoneStatus(bool isConnected, bool isTilted, bool isWindshieldAttached)
        {
            IsSupported = true;
            IsConnected = isConnected;
            IsTilted = isTilted;
            IsWindshieldAttached = isWindshieldAttached;
        }

        public bool IsSupported { get; set; }
        public bool IsConnected { get; set; }
        public bool IsTilted { get; set; }
        public bool IsWindshieldAttached { get; set; }
    }
}
