/*
 * Parses the binary image of one instrument's audit-store file into typed records, copies them
 * into a database, and offers static helpers that read them back from that database. The
 * constructor calls Refresh, which loads the whole file into buffer. Read then walks that buffer
 * in two passes: first the system area at the start of the file for the header, capability changes
 * and firmware updates, then each main 64 KiB block in ascending block-id order for measurements,
 * calibrations, shutdowns, abnormal-packet counts and exceptions. Each raw record is a packed
 * struct marshalled straight from the bytes that follow a one-byte type code, and its properties
 * decode the stored integers. Store only works after Read has completed: it finds or creates the
 * instrument row, then inserts the records the database does not yet hold, comparing them against
 * the AS* value structs loaded from the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Goldfish.Instrument
{
    /// <summary>
    /// Each instance covers one file. The parsed lists and both headers live in instance fields and
    /// are emptied by every Refresh, while the database helpers are static and take their
    /// connection, or the core that supplies it, from the caller.
    /// </summary>
    public class AuditStore
    {
        /// <summary>
        /// Pack = 1 removes all padding, so Marshal.SizeOf of this struct equals the number of
        /// bytes Read consumes after the header type code. The field order is the byte order in the
        /// file and must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AuditStoreHeader
        {
            /// <summary>
            /// Unsigned count of seconds from the start of 1970, decoded by CreationDate.
            /// </summary>
            uint creationDate;

            /// <summary>
            /// Raw 16-byte chip identifier. Only CpuId reads it, and StoreInstrument uses that
            /// string as the key of the instrument row.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            byte[] sChipID;

            /// <summary>
            /// Fixed-width field of 16 characters in the record. Read replaces this value in
            /// updatedHeader with the value from the last capability change.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string instType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string serial;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string boardRev;

            /// <summary>
            /// The marshalled size of CapAChunk is part of this struct's size, so it decides where
            /// the next system-area record starts. Store writes it as a byte blob through
            /// StructToBytes.
            /// </summary>
            public CapAChunk capabilities;

            /// <summary>
            /// wMajor, wMinor and wBuild make up the firmware version. FirmwareVersion reads them
            /// and SetFirmwareVersion writes them.
            /// </summary>
            ushort wMajor;
            ushort wMinor;
            ushort wBuild;

            public DateTime CreationDate
            {
                get
                {
                    // The result has DateTimeKind.Unspecified, and no time-zone conversion is
                    // applied. The same decoding is used by every record that carries dwTime.
                    return new DateTime(1970, 1, 1).AddSeconds((double)creationDate);
                }
            }

            public string CpuId
            {
                get
                {
                    // Each byte becomes two uppercase hex digits with no separator, so the 16
                    // bytes give a 32-character string. For example, bytes 0x0A then 0xFF start
                    // the string with "0AFF".
                    StringBuilder sb = new StringBuilder();
                    foreach (var b in sChipID)
                    {
                        sb.Append(b.ToString("X2"));
                    }
                    return sb.ToString();
                }
            }

            public Version FirmwareVersion
            {
                get
                {
                    // A three-part Version has no revision, so ToString gives a string such as
                    // "2.5.17". StoreInstrument stores that string in the Version column.
                    return new Version(wMajor, wMinor, wBuild);
                }
            }

            /// <summary>
            /// Read calls this with the version from the last firmware-update record, changing
            /// updatedHeader only. The casts run unchecked. A Version built from only two parts has
            /// Build -1, which the cast turns into 65535.
            /// </summary>
            internal void SetFirmwareVersion(Version v)
            {
                wMajor = (ushort)v.Major;
                wMinor = (ushort)v.Minor;
                wBuild = (ushort)v.Build;
            }
        }

        /// <summary>
        /// Packed raw measurement record of 18 bytes: 4 bytes of time, 4 bytes of duration and
        /// flags, then five 2-byte encoded levels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASMeasurementRecord
        {
            uint dwTime;
            /// <summary>
            /// This field is internal so that Store can read the flag byte directly for the Flags
            /// column, instead of only the Overload boolean.
            /// </summary>
            internal DurationStruct duration;
            /// <summary>
            /// The five level fields wLAeq to wL90 are encoded as hundredths plus 10. They are
            /// decoded by AuditStore.DecodeLevel, where a stored zero becomes NaN.
            /// </summary>
            ushort wLAeq;
            ushort wLCPeak;
            ushort wLAFMax;
            ushort wL10;
            ushort wL90;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }

            public TimeSpan Duration
            {
                get
                {
                    // Only the low 24 bits count as seconds; the high byte holds the flags. For
                    // example, 0x01000E10 gives 3600 seconds with Overload true. The longest
                    // duration the field can express is 16,777,215 seconds.
                    return TimeSpan.FromSeconds((duration.dwDuration & 0x00FFFFFF));
                }
            }

            public float LAeq
            {
                get
                {
                    // DecodeLevel divides by 100 and subtracts 10. For example, 9450 decodes to
                    // 84.5, and 0 decodes to NaN.
                    return DecodeLevel(wLAeq);
                }
            }

            public float LCPeak
            {
                get
                {
                    return DecodeLevel(wLCPeak);
                }
            }

            public float LAFMax
            {
                get
                {
                    return DecodeLevel(wLAFMax);
                }
            }

            public float L10
            {
                get
                {
                    return DecodeLevel(wL10);
                }
            }

            public float L90
            {
                get
                {
                    return DecodeLevel(wL90);
                }
            }

            public bool Overload
            {
                get
                {
                    // Any non-zero value in the flag byte counts as an overload. The exact byte
                    // value is kept only in the Flags column that Store writes.
                    return (duration.flags.bFlags != 0);
                }
            }

            /// <summary>
            /// Explicit layout places the flags struct over the same four bytes as dwDuration. On a
            /// little-endian host, byte 3 is the most significant byte, so bFlags equals dwDuration
            /// &gt;&gt; 24.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct DurationStruct
            {
                [FieldOffset(0)]
                public FlagsStruct flags;

                [FieldOffset(0)]
                public uint dwDuration;

                /// <summary>
                /// The three unnamed bytes only push bFlags to offset 3. They overlap the 24-bit
                /// duration and are never read on their own.
                /// </summary>
                [StructLayout(LayoutKind.Explicit)]
                public struct FlagsStruct
                {
                    [FieldOffset(0)]
                    byte bStuffAlign1;
                    [FieldOffset(1)]
                    byte bStuffAlign2;
                    [FieldOffset(2)]
                    byte bStuffAlign3;
                    [FieldOffset(3)]
                    public byte bFlags;
                }
            }
        }

        /// <summary>
        /// Packed raw calibration record of 9 bytes: 4 bytes of time, a 2-byte level, a 2-byte
        /// offset and a 1-byte temperature.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASCalibrationRecord
        {
            uint dwTime;
            ushort wLevel;
            ushort wOffset;
            /// <summary>
            /// A single unsigned byte, so the decoded Temperature can only range from -73 to 182.
            /// </summary>
            byte wTemperature;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }

            public float Level
            {
                get
                {
                    return DecodeLevel(wLevel);
                }
            }

            public float Offset
            {
                get
                {
                    // The value is thousandths plus 20. For example, 20500 decodes to 0.5 and 0
                    // decodes to -20.
                    return wOffset / (float)1000.0 - (float)20.0;
                }
            }

            public float Temperature
            {
                get
                {
                    // The expression adds 200 - 273 = -73 to the byte. For example, 0 gives -73,
                    // 100 gives 27 and 255 gives 182.
                    return wTemperature + (float)(200 - 273);
                }
            }
        }

        /// <summary>
        /// Each listed reason is 0 or 0x8000 plus a code from 1 to 9. Reason casts the stored word
        /// directly, so a value not listed here still comes through as its number, and Store writes
        /// it back as a ushort.
        /// </summary>
        [Flags]
        public enum ShutdownReason : ushort
        {
            MESSAGE_NOTHING = 0,
            MESSAGE_FS_VERIFY_CHECK = (0x8000 + 1),
            MESSAGE_USER_SHUTDOWN = (0x8000 + 2),
            MESSAGE_BATTERY_FLAT = (0x8000 + 3),
            MESSAGE_TIMES_UP_AUTO_SWITCH_OFF = (0x8000 + 4),
            MESSAGE_NOISE_NUISANCE_BEEING_CONNECTED = (0x8000 + 5),
            MESSAGE_NOISE_NUISANCE_BEEING_DISCONNECTED = (0x8000 + 6),
            MESSAGE_NEW_LANGUAGE_SELECTED_REQUIRE_RESTART = (0x8000 + 7),
            MESSAGE_DELAY_SHUTDOWN = (0x8000 + 8),
            MESSAGE_USER_RESTART = (0x8000 + 9),
        }

        /// <summary>
        /// One bit per menu entry in the 16-bit usage word of a shutdown record.
        /// MenuUsageBooleanString turns each member into one column, in ascending bit order.
        /// </summary>
        [Flags]
        public enum GUI_MenuTYPE : ushort
        {
            TimeWeighting = 1 << 15,
            Brightness = 1 << 14,
            Integrator = 1 << 13,
            VoiceTag = 1 << 12,
            StorageRate = 1 << 11,
            Language = 1 << 10,
            LevelColours = 1 << 9,
            SetClock = 1 << 8,
            ClearMemory = 1 << 7,
            DateTimeFormat = 1 << 6,
            FactoryReset = 1 << 5,
            TriggerTemplate = 1 << 4,
            TriggerDetail = 1 << 3,
            Audio = 1 << 2,
            RepeatTimer = 1 << 1,
            SingleTimer = 1 << 0,
        }

        /// <summary>
        /// One bit per view page in the 32-bit usage word. The top member needs 1u because 1
        /// &lt;&lt; 31 is a negative int constant, which cannot convert to this uint-based enum.
        /// Bit 8 has no member.
        /// </summary>
        [Flags]
        public enum GUI_ViewTYPE : uint
        {
            General_Page1 = (1u << 31),
            General_Page2 = (1 << 30),
            General_Page3 = (1 << 29),
            General_Page4 = (1 << 28),
            SPL_Page1 = (1 << 27),
            SPL_Page2 = (1 << 26),
            SPL_Page3 = (1 << 25),
            LEQ_Page1 = (1 << 23),
            LEQ_Page2 = (1 << 22),
            LEQ_Page3 = (1 << 21),
            LEQ_Page4 = (1 << 20),
            Octave_Page1 = (1 << 19),
            Octave_Page2 = (1 << 18),
            Octave_Page3 = (1 << 17),
            Octave_Page4 = (1 << 16),
            ThirdOctave_Page1 = (1 << 15),
            ThirdOctave_Page2 = (1 << 14),
            ThirdOctave_Page3 = (1 << 13),
            ThirdOctave_Page4 = (1 << 12),
            ThirdOctave_Page5 = (1 << 11),
            ThirdOctave_Page6 = (1 << 10),
            ThirdOctave_Page7 = (1 << 9),
            Ln_Page1 = (1 << 24),
            Ln_Page2 = (1 << 4),
            Dose_Page1 = (1 << 7),
            Dose_Page2 = (1 << 6),
            Dose_Page3 = (1 << 5),
            NoiseNuisance_Page1 = (1 << 3),
            NoiseNuisance_Page2 = (1 << 2),
            NoiseNuisance_Page3 = (1 << 1),
            NoiseNuisance_Page4 = (1 << 0),
        }

        /// <summary>
        /// Packed raw shutdown record of 16 bytes: time 4, uptime 2, reason 2, minimum and maximum
        /// temperature 1 each, menu usage 2 and view usage 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASShutdownRecord
        {
            uint dwTime;
            /// <summary>
            /// The top bit selects the unit of the low 15 bits: set means minutes, clear means
            /// seconds. UpTime decodes it.
            /// </summary>
            ushort wUptime;
            ushort wShutdown;
            byte wMinTemp;
            byte wMaxTemp;
            ushort wMenuUsage;
            uint dwViewUsage;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }

            public TimeSpan UpTime
            {
                get
                {
                    // For example, 0x805A gives 90 minutes, while 0x005A gives 90 seconds. Store
                    // then writes the uptime as whole seconds, so 90 minutes becomes 5400.
                    if (((wUptime & 0x8000) == 0x8000))
                    {
                        return TimeSpan.FromMinutes((double)(wUptime & 0x7FFF));
                    }
                    else
                    {
                        return TimeSpan.FromSeconds((double)wUptime);
                    }
                }
            }

            public ShutdownReason Reason
            {
                get
                {
                    return (ShutdownReason)wShutdown;
                }
            }

            public GUI_MenuTYPE GuiMenuUsage
            {
                get
                {
                    return (GUI_MenuTYPE)wMenuUsage;
                }
            }

            public GUI_ViewTYPE GuiViewUsage
            {
                get
                {
                    return (GUI_ViewTYPE)dwViewUsage;
                }
            }

            public float MinTemperature
            {
                get
                {
                    // MinTemperature and MaxTemperature use the same -73 offset as the calibration
                    // temperature. For example, a byte of 98 gives 25.
                    return wMinTemp + (float)(200 - 273);
                }
            }

            public float MaxTemperature
            {
                get
                {
                    return wMaxTemp + (float)(200 - 273);
                }
            }
        }

        /// <summary>
        /// A record of a change to the serial, type and capabilities. Read copies the values of the
        /// last one found into updatedHeader, and Store inserts each one into CapabilitiesChange.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASCapabilitiesChangeRecord
        {
            uint dwTime;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string instType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string serial;

            public CapAChunk capabilities;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }
        }

        /// <summary>
        /// Wraps a FirmwareUpdateLog. Only its Time and ToVersion_Application are used here, by
        /// Store and by Read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASFirmwareUpdateRecord
        {
            public FirmwareUpdateLog update;
        }

        /// <summary>
        /// Packed raw exception record: a time, a fixed 40-character message, and a 32-bit address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASExceptionRecord
        {
            uint dwTime;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            string message;

            uint address;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }

            public string Message
            {
                get
                {
                    // Trim removes white space at both ends of the fixed-width text before Store
                    // writes it into the Message column.
                    return message.Trim();
                }
            }

            public string Address
            {
                get
                {
                    // Always eight uppercase hex digits. For example, 0x1A2B gives "00001A2B", and
                    // Store stores that string in the Address column.
                    return address.ToString("X8");
                }
            }
        }

        /// <summary>
        /// Packed raw record of 6 bytes: a time and a 16-bit count, which AbnormalPacketCount
        /// widens to int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASDebugAbnormalPacketRecord
        {
            uint dwTime;
            ushort wAbnormalCount;

            public DateTime Time
            {
                get
                {
                    return new DateTime(1970, 1, 1).AddSeconds((double)(dwTime));
                }
            }

            public int AbnormalPacketCount
            {
                get
                {
                    return wAbnormalCount;
                }
            }
        }

        /// <summary>
        /// The database-side form of a measurement, already decoded. Its identity is the start time
        /// plus the duration, which is the same pair CheckEqual matches against a raw record.
        /// </summary>
        public struct ASMeasurement
        {
            DateTime time;
            TimeSpan duration;
            float wLAeq;
            float wLCPeak;
            float wLAFMax;
            float wL10;
            float wL90;
            byte flags;

            /// <summary>
            /// Used for the quick loads that Store runs. Only the key fields matter there, so every
            /// level is zero and Overload is false.
            /// </summary>
            public ASMeasurement(DateTime time, int duration)
            {
                this.time = time;
                this.duration = TimeSpan.FromSeconds(duration);
                wLAeq = 0;
                wLCPeak = 0;
                wLAFMax = 0;
                wL10 = 0;
                wL90 = 0;
                flags = 0;
            }

            /// <summary>
            /// Each level is rounded to 2 decimals using Math.Round's default midpoint rule, so
            /// 84.4567 becomes 84.46. The flag byte is kept as it is, and only its non-zero state
            /// is exposed.
            /// </summary>
            public ASMeasurement(DateTime time, int duration, float laeq, float lcpeak, float lafmax, float l10, float l90, byte flags)
            {
                this.time = time;
                this.duration = TimeSpan.FromSeconds(duration);
                this.wLAeq = (float)Math.Round(laeq, 2);
                this.wLCPeak = (float)Math.Round(lcpeak, 2);
                this.wLAFMax = (float)Math.Round(lafmax, 2);
                this.wL10 = (float)Math.Round(l10, 2);
                this.wL90 = (float)Math.Round(l90, 2);
                this.flags = flags;
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public TimeSpan Duration
            {
                get
                {
                    return duration;
                }
            }

            public float LAeq
            {
                get
                {
                    return wLAeq;
                }
            }

            public float LCPeak
            {
                get
                {
                    return wLCPeak;
                }
            }

            public float LAFMax
            {
                get
                {
                    return wLAFMax;
                }
            }

            public float L10
            {
                get
                {
                    return wL10;
                }
            }

            public float L90
            {
                get
                {
                    return wL90;
                }
            }

            public bool Overload
            {
                get
                {
                    return (flags != 0);
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASMeasurementRecord meas)
            {
                // Compares the decoded record time and its 24-bit duration only. A stored row
                // whose levels differ still counts as present, so Store does not insert the record
                // again.
                return (Time == meas.Time && Duration == meas.Duration);
            }

            public override bool Equals(object obj)
            {
                // Returns false for null and for any other type. The comparison then uses the same
                // two fields as CheckEqual, which lets List.Contains in the loaders drop rows that
                // share a start time and duration.
                if (obj == null || !(obj is ASMeasurement))
                    return false;

                return (Time.Equals(((ASMeasurement)obj).Time) && Duration.Equals(((ASMeasurement)obj).Duration));
            }

            public override int GetHashCode()
            {
                // Combines the same two fields that Equals compares, with the 17/23 multiply-add.
                // Equal values therefore always hash alike. Overflow wraps because the block is
                // unchecked.
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();
                    hash = hash * 23 + duration.GetHashCode();

                    return hash;
                }
            }
        }

        /// <summary>
        /// The database-side form of a calibration. Its identity is the time alone: two
        /// calibrations at the same instant are treated as one, whatever their level.
        /// </summary>
        public struct ASCalibration
        {
            DateTime time;
            float wLevel;
            float wOffset;

            /// <summary>
            /// Used for the quick load in Store, where only the time is needed. Level and offset
            /// are left at zero.
            /// </summary>
            public ASCalibration(DateTime time)
            {
                this.time = time;
                wLevel = 0;
                wOffset = 0;
            }

            public ASCalibration(DateTime time, float level, float offset)
            {
                this.time = time;
                // Level is rounded to 1 decimal and offset to 2 decimals. For example, a level of
                // 93.96 becomes 94.0 and an offset of 0.456 becomes 0.46.
                this.wLevel = (float)Math.Round(level, 1);
                this.wOffset = (float)Math.Round(offset, 2);
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public float Level
            {
                get
                {
                    return wLevel;
                }
            }

            public float Offset
            {
                get
                {
                    return wOffset;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASCalibrationRecord cal)
            {
                // Matches on the decoded record time only, so level, offset and temperature play
                // no part in deciding whether a row already exists.
                return Time == cal.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASCalibration))
                    return false;

                return Time.Equals(((ASCalibration)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }
        }

        /// <summary>
        /// The database-side form of a shutdown. It is keyed by time, and unlike the other value
        /// structs, its fields after the time have setters.
        /// </summary>
        public struct ASShutdown
        {
            DateTime time;
            TimeSpan upTime;
            ShutdownReason reason;
            GUI_MenuTYPE menuUsage;
            GUI_ViewTYPE viewUsage;
            float minTemp;
            float maxTemp;

            public ASShutdown(DateTime time)
            {
                this.time = time;
                upTime = TimeSpan.Zero;
                reason = ShutdownReason.MESSAGE_NOTHING;
                menuUsage = (GUI_MenuTYPE)0;
                viewUsage = (GUI_ViewTYPE)0;
                minTemp = 0;
                maxTemp = 0;
            }

            /// <summary>
            /// The uptime arrives as whole seconds, as Store writes it. Temperatures are rounded to
            /// 1 decimal. Reason, menu and view are cast from ints without any check.
            /// </summary>
            public ASShutdown(DateTime time, int upTime, int reason, float minTemp, float maxTemp, int menu, int view)
            {
                this.time = time;
                this.upTime = TimeSpan.FromSeconds(upTime);
                this.reason = (ShutdownReason)reason;
                this.minTemp = (float)Math.Round(minTemp, 1);
                this.maxTemp = (float)Math.Round(maxTemp, 1);
                this.menuUsage = (GUI_MenuTYPE)menu;
                this.viewUsage = (GUI_ViewTYPE)view;
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public TimeSpan UpTime
            {
                get
                {
                    return upTime;
                }
                set
                {
                    upTime = value;
                }
            }

            public ShutdownReason Reason
            {
                get
                {
                    return reason;
                }
                set
                {
                    reason = value;
                }
            }

            public GUI_MenuTYPE MenuUsage
            {
                get
                {
                    return menuUsage;
                }
                set
                {
                    menuUsage = value;
                }
            }

            public float MinTemp
            {
                get
                {
                    return minTemp;
                }
                set
                {
                    minTemp = value;
                }
            }

            public float MaxTemp
            {
                get
                {
                    return maxTemp;
                }
                set
                {
                    maxTemp = value;
                }
            }

            public GUI_ViewTYPE ViewUsage
            {
                get
                {
                    return viewUsage;
                }
                set
                {
                    viewUsage = value;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASShutdownRecord shut)
            {
                return Time == shut.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASShutdown))
                    return false;

                return Time.Equals(((ASShutdown)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }

            /// <summary>
            /// Enum.GetValues returns the members in ascending unsigned value order, so the 16
            /// columns run from SingleTimer at bit 0 up to TimeWeighting at bit 15. Each column is
            /// "1," or "0,", and the string ends with a trailing comma. For example, MenuUsage
            /// 0x0005 starts with "1,0,1,".
            /// </summary>
            internal string MenuUsageBooleanString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (var v in Enum.GetValues(typeof(GUI_MenuTYPE)))
                {
                    TestUsageValue(sb, (GUI_MenuTYPE) v);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Every member is a single bit, so the masked test is true exactly when that bit is
            /// set in MenuUsage.
            /// </summary>
            void TestUsageValue(StringBuilder sb, GUI_MenuTYPE value)
            {
                if ((MenuUsage & value) == value)
                {
                    sb.Append("1,");
                }
                else
                {
                    sb.Append("0,");
                }
            }

            void TestUsageValue(StringBuilder sb, GUI_ViewTYPE value)
            {
                if ((ViewUsage & value) == value)
                {
                    sb.Append("1,");
                }
                else
                {
                    sb.Append("0,");
                }
            }

            /// <summary>
            /// Produces 31 columns, from NoiseNuisance_Page4 at bit 0 up to General_Page1 at bit
            /// 31. Bit 8 has no member, so a set bit 8 does not show in any column.
            /// </summary>
            internal string ViewUsageBooleanString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (var v in Enum.GetValues(typeof(GUI_ViewTYPE)))
                {
                    TestUsageValue(sb, (GUI_ViewTYPE)v);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The database-side form of a capability change. Its identity is the time alone.
        /// </summary>
        public struct ASCapabilitiesChange
        {
            DateTime time;
            string serial;
            string type;
            CapAChunk capabilities;

            /// <summary>
            /// Used for the quick load, where only the time is read. Serial and type stay null, and
            /// capabilities take the default value of CapAChunk.
            /// </summary>
            public ASCapabilitiesChange(DateTime time)
            {
                this.time = time;
                this.serial = null;
                this.type = null;
                this.capabilities = default(CapAChunk);
            }

            /// <summary>
            /// Converts the blob back with BytesToStruct. The array must hold at least
            /// Marshal.SizeOf(CapAChunk) bytes for PtrToStructure to read from it.
            /// </summary>
            public ASCapabilitiesChange(DateTime time, string serial, string type, byte[] capa)
                : this(time, serial, type, (CapAChunk)BytesToStruct(capa, typeof(CapAChunk)))
            {
            }

            public ASCapabilitiesChange(DateTime time, string serial, string type, CapAChunk capa)
            {
                this.time = time;
                this.serial = serial;
                this.type = type;
                this.capabilities = capa;
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public string Serial
            {
                get
                {
                    return serial;
                }
            }

            public string Type
            {
                get
                {
                    return type;
                }
            }

            public CapAChunk Capabilities
            {
                get
                {
                    return capabilities;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASCapabilitiesChangeRecord capa)
            {
                return Time == capa.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASCapabilitiesChange))
                    return false;

                return Time.Equals(((ASCapabilitiesChange)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }
        }

        /// <summary>
        /// The database-side form of a firmware update. Its identity is the time alone.
        /// </summary>
        public struct ASFirmwareUpdate
        {
            DateTime time;
            Version version;

            public ASFirmwareUpdate(DateTime time)
            {
                this.time = time;
                // The parameterless Version is 0.0. It stands in for the quick load, which does
                // not read the Version column.
                this.version = new Version();
            }

            public ASFirmwareUpdate(DateTime time, string version)
            {
                this.time = time;
                // Parses with Version's own rules, so a string that is not a valid version throws.
                // Store writes the strings it stores with Version.ToString, for example "1.2.3".
                this.version = new Version(version);
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public Version Version
            {
                get
                {
                    return version;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASFirmwareUpdateRecord fw)
            {
                // Compares against the time inside the wrapped update log, because
                // ASFirmwareUpdateRecord has no time field of its own.
                return Time == fw.update.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASFirmwareUpdate))
                    return false;

                return Time.Equals(((ASFirmwareUpdate)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }
        }

        /// <summary>
        /// The database-side form of an abnormal-packet count. Its identity is the time alone.
        /// </summary>
        public struct ASDebugAbnormalPacket
        {
            DateTime time;
            int abnormalCount;

            public ASDebugAbnormalPacket(DateTime time)
            {
                this.time = time;
                this.abnormalCount = 0;
            }

            public ASDebugAbnormalPacket(DateTime time, int abnormalCount)
            {
                this.time = time;
                this.abnormalCount = abnormalCount;
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public int Count
            {
                get
                {
                    return abnormalCount;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASDebugAbnormalPacketRecord fw)
            {
                return Time == fw.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASDebugAbnormalPacket))
                    return false;

                return Time.Equals(((ASDebugAbnormalPacket)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }
        }

        /// <summary>
        /// The database-side form of an exception record. Its identity is the time alone, and the
        /// address is kept as the hex string that Store wrote.
        /// </summary>
        public struct ASException
        {
            DateTime time;
            string address;
            string message;

            public ASException(DateTime time)
            {
                this.time = time;
                // Used for the quick load. Message and address become empty strings, not null.
                this.address = "";
                this.message = "";
            }

            public ASException(DateTime time, string message, string address)
            {
                this.time = time;
                this.message = message;
                this.address = address;
            }

            /* Public Properties */

            public DateTime Time
            {
                get
                {
                    return time;
                }
            }

            public string Message
            {
                get
                {
                    return message;
                }
            }

            public string Address
            {
                get
                {
                    return address;
                }
            }

            /* Public Methods */

            public bool CheckEqual(ASExceptionRecord fw)
            {
                return Time == fw.Time;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is ASException))
                    return false;

                return Time.Equals(((ASException)obj).Time);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + time.GetHashCode();

                    return hash;
                }
            }
        }

        #region Always in memory

        /// <summary>
        /// Each record in the file begins with one of these type bytes. Read accepts the header,
        /// capability-change and firmware-update codes only in the system area, and the other five
        /// codes only in the main blocks.
        /// </summary>
        const int AUDITSTORE_HEADER = 0xF0;
        const int AUDITSTORE_MEASUREMENT = 0xF1;
        const int AUDITSTORE_CALIBRATION = 0xF2;
        const int AUDITSTORE_SHUTDOWN = 0xF3;
        const int AUDITSTORE_CAPACHANGE = 0xF4;
        const int AUDITSTORE_FIRMWAREUPDATE = 0xF5;
        const int AUDITSTORE_DEBUG_ABNORMAL = 0xF6;
        const int AUDITSTORE_EXCEPTION = 0xF7;

        /// <summary>
        /// AUDITSTORE_BLOCKSIZE is the size of each main block. The system area at the start of the
        /// file has the same size. Read treats a main block as two halves of
        /// AUDITSTORE_LOGICAL_BLOCKSIZE each.
        /// </summary>
        const int AUDITSTORE_BLOCKSIZE = (64 * 1024);
        const int AUDITSTORE_LOGICAL_BLOCKSIZE = 32768;
        const int AUDITSTORE_SYSTEM_SIZE = (64 * 1024);

        /// <summary>
        /// Supplies AuditStoreDatabase, which Store uses as its connection.
        /// </summary>
        GoldfishCore core;
        string fileName;
        /// <summary>
        /// Full copy of the file made by Refresh. Read parses only from this array and never from
        /// the file.
        /// </summary>
        byte[] buffer;

        /// <summary>
        /// The header exactly as read. Its CPU id finds the instrument row, and its original type,
        /// serial, board revision, version and capabilities go into a newly inserted row.
        /// </summary>
        AuditStoreHeader originalHeader;
        /// <summary>
        /// A copy of the header with the latest serial, type, capabilities and firmware version
        /// applied. StoreInstrument writes its serial and type.
        /// </summary>
        AuditStoreHeader updatedHeader;

        /// <summary>
        /// These lists are filled by Read in the order the records appear in the file, and cleared
        /// by Refresh. Store walks them in that order.
        /// </summary>
        List<ASMeasurementRecord> measurements;
        List<ASCalibrationRecord> calibrations;
        List<ASShutdownRecord> shutdowns;
        List<ASCapabilitiesChangeRecord> capabilitiesChange;
        List<ASFirmwareUpdateRecord> firmwareUpdate;
        List<ASDebugAbnormalPacketRecord> abnormalPackets;
        List<ASExceptionRecord> exceptions;
        /// <summary>
        /// True only after a complete Read. Read uses it to return early, and Store uses it to do
        /// nothing until data exists.
        /// </summary>
        bool dataLoaded;

        /// <summary>
        /// The file length taken once, in the constructor. Refresh always reads this many bytes,
        /// even if the file later grows or shrinks.
        /// </summary>
        long fileSize;
        int mainBlockCount;
        #endregion

        // Always in memory, one per instrument

        public AuditStore(string fileName, GoldfishCore core)
        {
            // A missing file throws an IOException with no message. Otherwise the constructor ends
            // by calling Refresh, so creating an instance costs a full read of the file.
            FileInfo exist = new FileInfo(fileName);
            if (!exist.Exists)
                throw new IOException();

            this.core = core;
            this.fileName = fileName;

            measurements = new List<ASMeasurementRecord>();
            calibrations = new List<ASCalibrationRecord>();
            shutdowns = new List<ASShutdownRecord>();
            capabilitiesChange = new List<ASCapabilitiesChangeRecord>();
            firmwareUpdate = new List<ASFirmwareUpdateRecord>();
            abnormalPackets = new List<ASDebugAbnormalPacketRecord>();
            exceptions = new List<ASExceptionRecord>();
            dataLoaded = false;

            fileSize = exist.Length;
            // The system area is excluded and the division rounds down. For example, a
            // 327,680-byte file gives (327680 - 65536) / 65536 = 4 main blocks.
            mainBlockCount = (int)((fileSize - AUDITSTORE_SYSTEM_SIZE) / AUDITSTORE_BLOCKSIZE);
            Refresh();
        }

        // Dynamically called read, to save time
        public void Read()
        {
            // Once the data is loaded, repeated calls do nothing. Calling Refresh resets the flag,
            // so a later Read parses the new buffer.
            if (dataLoaded)
                return;

            BinaryReader br = new BinaryReader(new MemoryStream(buffer));
            byte type = 0;
            uint blockOffset = 0;

            // First pass over the system area. blockOffset always points at the next type byte,
            // and it must stay in step with the bytes ReadStruct consumes.
            while (blockOffset < AUDITSTORE_BLOCKSIZE)
            {
                // seek the header order of the block, we got all the packets we need
                br.BaseStream.Seek(blockOffset, SeekOrigin.Begin);
                type = br.ReadByte();
                blockOffset++;
                // A 0xFF byte ends the system area. Any code other than the three accepted here
                // also ends it, and the rest of the area is left unparsed.
                if (type == 0xFF)
                    break;
                else if (type != AUDITSTORE_HEADER && type != AUDITSTORE_FIRMWAREUPDATE && type != AUDITSTORE_CAPACHANGE)
                    break;

                switch (type)
                {
                    case AUDITSTORE_HEADER:
                        {
                            // ReadStruct consumes exactly Marshal.SizeOf bytes. Adding the same
                            // size to blockOffset makes the next Seek land on the following type
                            // byte.
                            AuditStoreHeader h = (AuditStoreHeader)ReadStruct(br, typeof(AuditStoreHeader));
                            blockOffset += (uint)(Marshal.SizeOf(h));
                            this.originalHeader = h;
                            // A header record sets both copies. If a later header record appears
                            // in the area, it overwrites both.
                            this.updatedHeader = h;
                        }
                        break;
                    case AUDITSTORE_CAPACHANGE:
                        {
                            ASCapabilitiesChangeRecord r = (ASCapabilitiesChangeRecord)ReadStruct(br, typeof(ASCapabilitiesChangeRecord));
                            blockOffset += (uint)(Marshal.SizeOf(r));
                            capabilitiesChange.Add(r);
                        }
                        break;
                    case AUDITSTORE_FIRMWAREUPDATE:
                        {
                            ASFirmwareUpdateRecord r = (ASFirmwareUpdateRecord)ReadStruct(br, typeof(ASFirmwareUpdateRecord));
                            blockOffset += (uint)(Marshal.SizeOf(r));
                            firmwareUpdate.Add(r);
                        }
                        break;
                }
            }

            if (capabilitiesChange.Count > 0)
            {
                // Only the last capability change found counts. Its serial, type and capabilities
                // replace those of the header in updatedHeader, while originalHeader keeps the
                // values from creation.
                ASCapabilitiesChangeRecord lastCapa = capabilitiesChange[capabilitiesChange.Count - 1];
                this.updatedHeader.serial = lastCapa.serial;
                this.updatedHeader.instType = lastCapa.instType;
                this.updatedHeader.capabilities = lastCapa.capabilities;
            }

            if (firmwareUpdate.Count > 0)
            {
                ASFirmwareUpdateRecord lastFw = firmwareUpdate[firmwareUpdate.Count - 1];
                // The last firmware update's application version becomes updatedHeader's firmware
                // version.
                this.updatedHeader.SetFirmwareVersion(lastFw.update.ToVersion_Application);
            }

            // find active blocks to find every records in circular buffer:
            List<ushort> activeBlocks = new List<ushort>();
            ushort blockId = 0;
            // Each main block starts with a 16-bit id, read little-endian by BinaryReader. Main
            // block i lies at (i + 1) × 64 KiB, which skips the system area. The scan stops at the
            // first id of 0xFFFF, so any blocks after it are not read.
            for (ushort i = 0; i < mainBlockCount; i++)
            {
                br.BaseStream.Seek((i + 1) * AUDITSTORE_BLOCKSIZE, SeekOrigin.Begin);
                blockId = br.ReadUInt16();
                if (blockId == 0xFFFF)
                    break;
                activeBlocks.Add(blockId);
            }
            // Sorting the ids fixes the order in which blocks are parsed, and so the order of
            // records in the lists. That order is the order Store's skip-ahead search relies on.
            activeBlocks.Sort();

            // Read the data
            foreach (ushort theBlockId in activeBlocks)
            {
                type = 0;
                // Parsing starts at 2 because the first two bytes of the block are its id.
                blockOffset = 2;
                while (blockOffset < AUDITSTORE_BLOCKSIZE)
                {
                    // seek the header order of the block, we got all the very small packets we need, pass the flashspace
                    br.BaseStream.Seek(((theBlockId % mainBlockCount) + 1) * AUDITSTORE_BLOCKSIZE + blockOffset, SeekOrigin.Begin);
                    type = br.ReadByte();
                    blockOffset++;
                    // A 0xFF or 0xEE byte ends the current half of the block. In the first half,
                    // parsing jumps to offset 32768. Otherwise the block is finished. For example,
                    // a pad byte at 100 moves parsing to 32768, while a pad byte read at 32768
                    // leaves blockOffset at 32769 and ends the block.
                    if (type == 0xFF || type == 0xEE)
                    {
                        if (blockOffset >= AUDITSTORE_LOGICAL_BLOCKSIZE)
                            break;
                        else
                            blockOffset = AUDITSTORE_LOGICAL_BLOCKSIZE;
                        continue;
                    }
                    else if (type != AUDITSTORE_MEASUREMENT && type != AUDITSTORE_CALIBRATION && type != AUDITSTORE_SHUTDOWN && type != AUDITSTORE_DEBUG_ABNORMAL && type != AUDITSTORE_EXCEPTION)
                        break;

                    switch (type)
                    {
                        case AUDITSTORE_MEASUREMENT:
                            {
                                // Each of these cases follows the same pattern as the system area.
                                // The record's size is added to blockOffset, and the record is
                                // appended to its list in the order it appears in the file.
                                ASMeasurementRecord as_m = (ASMeasurementRecord)ReadStruct(br, typeof(ASMeasurementRecord));
                                blockOffset += (uint)(Marshal.SizeOf(as_m));
                                measurements.Add(as_m);
                            }
                            break;
                        case AUDITSTORE_CALIBRATION:
                            {
                                ASCalibrationRecord as_c = (ASCalibrationRecord)ReadStruct(br, typeof(ASCalibrationRecord));
                                blockOffset += (uint)(Marshal.SizeOf(as_c));
                                calibrations.Add(as_c);
                            }
                            break;
                        case AUDITSTORE_SHUTDOWN:
                            {
                                ASShutdownRecord as_sh = (ASShutdownRecord)ReadStruct(br, typeof(ASShutdownRecord));
                                blockOffset += (uint)(Marshal.SizeOf(as_sh));
                                shutdowns.Add(as_sh);
                            }
                            break;
                        case AUDITSTORE_DEBUG_ABNORMAL:
                            {
                                ASDebugAbnormalPacketRecord as_sh = (ASDebugAbnormalPacketRecord)ReadStruct(br, typeof(ASDebugAbnormalPacketRecord));
                                blockOffset += (uint)(Marshal.SizeOf(as_sh));
                                abnormalPackets.Add(as_sh);
                            }
                            break;
                        case AUDITSTORE_EXCEPTION:
                            {
                                ASExceptionRecord as_sh = (ASExceptionRecord)ReadStruct(br, typeof(ASExceptionRecord));
                                blockOffset += (uint)(Marshal.SizeOf(as_sh));
                                exceptions.Add(as_sh);
                            }
                            break;
                    }
                }
            }

            // Closing the reader closes the MemoryStream. The buffer array itself stays in place
            // until the next Refresh.
            br.Close();
            dataLoaded = true;
        }

        // Dynamically called refresh to get new changes
        public void Refresh()
        {
            // This value is passed as a FileOptions flag that the FileOptions enum does not name,
            // so it is cast from the constant.
            const FileOptions FileFlagNoBuffering = (FileOptions)0x20000000;

            // Everything parsed earlier is discarded and dataLoaded is cleared. Read must
            // therefore run again after every Refresh, or Store returns without doing anything.
            originalHeader = new AuditStoreHeader();
            updatedHeader = new AuditStoreHeader();
            measurements.Clear();
            calibrations.Clear();
            shutdowns.Clear();
            capabilitiesChange.Clear();
            firmwareUpdate.Clear();
            abnormalPackets.Clear();
            exceptions.Clear();
            dataLoaded = false;

            // The file is opened for reading with sharing set to FileShare.Read, and with a
            // 512-byte buffer size to match the chunk size used below.
            using (FileStream bufFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 512, FileFlagNoBuffering))
            {
                // A new array sized from the fileSize stored at construction replaces the old
                // buffer.
                buffer = new byte[fileSize];
                // The file is read in 512-byte chunks with a 10 ms sleep after each. For example,
                // a 327,680-byte file needs 640 reads and at least 6.4 seconds of sleeping.
                for (int i = 0; i < fileSize; i += 512)
                {
                    bufFile.Read(buffer, i, 512);
                    System.Threading.Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf(structType) bytes from the current position and marshals
        /// them. The caller is responsible for advancing its own offset by the same amount.
        /// </summary>
        static object ReadStruct(BinaryReader reader, Type structType)
        {
            int dataSize = Marshal.SizeOf(structType);

            byte[] dataBytes = reader.ReadBytes(dataSize);
            return BytesToStruct(dataBytes, structType);
        }

        /// <summary>
        /// The bytes are copied to unmanaged memory, PtrToStructure builds the struct from them,
        /// and the memory is freed. PtrToStructure reads Marshal.SizeOf(structType) bytes, so data
        /// must be at least that long.
        /// </summary>
        static object BytesToStruct(byte[] data, Type structType)
        {
            IntPtr bufferPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, bufferPtr, data.Length);
            object structObj = Marshal.PtrToStructure(bufferPtr, structType);
            Marshal.FreeHGlobal(bufferPtr);

            return structObj;
        }

        /// <summary>
        /// The reverse of BytesToStruct. It marshals the struct to unmanaged memory and copies
        /// Marshal.SizeOf bytes back into a new array. Store and Import use it to write CapAChunk
        /// values as blobs.
        /// </summary>
        protected static byte[] StructToBytes(object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            IntPtr bufferPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(structObj, bufferPtr, true);
            byte[] dataBytes = new byte[size];
            Marshal.Copy(bufferPtr, dataBytes, 0, size);
            Marshal.FreeHGlobal(bufferPtr);

            return dataBytes;
        }

        /// <summary>
        /// A stored zero means no value and becomes NaN. Any other value v becomes v / 100 - 10, so
        /// 10000 gives 90 and 1 gives -9.99.
        /// </summary>
        internal static float DecodeLevel(ushort value)
        {
            if (value == 0)
            {
                return Single.NaN;
            }

            return (value / (float)100.0) - 10;
        }

        #region Database stuff

        /// <summary>
        /// Copies the parsed records into the database in a fixed order: measurements,
        /// calibrations, shutdowns, capability changes, firmware updates, abnormal packets, then
        /// exceptions. start and end are written only to the instrument row. cancel is read before
        /// each record, and spd receives a percentage.
        /// </summary>
        public void Store(StoreProgressDelegate spd, ref bool cancel, DateTime? start, DateTime? end)
        {
            DBConnection conn = core.AuditStoreDatabase;

            // Nothing is stored until Read has completed. This also covers the state right after
            // construction or Refresh.
            if (dataLoaded == false)
            {
                return;
            }

            // StoreInstrument wraps any database error in a new exception, so a failure here ends
            // Store before any records are written.
            int instId = StoreInstrument(conn, start, end);
            // Quick loads fetch only the key columns. These lists exist only so that each loop can
            // test whether a record is already stored.
            List<ASMeasurement> ms = LoadMeasurements(conn, instId, true, null, null);
            List<ASCalibration> cs = LoadCalibrations(conn, instId, true, null, null);
            List<ASShutdown> ss = LoadShutdowns(conn, instId, true);
            List<ASCapabilitiesChange> capas = LoadCapabilitiesChange(conn, instId, true);
            List<ASFirmwareUpdate> fws = LoadFirmwareUpdates(conn, instId, true);
            List<ASDebugAbnormalPacket> aps = LoadAbnormalPackets(conn, instId, true);
            List<ASException> excs = LoadExceptions(conn, instId, true);

            int doneSoFar = 0;
            // This is the denominator for every progress report. For example, with 1000 records in
            // total, the 250th record reports (250 / 1000) × 100 = 25.
            int totalDone = measurements.Count + calibrations.Count + shutdowns.Count + capabilitiesChange.Count + firmwareUpdate.Count + abnormalPackets.Count;
            int lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < measurements.Count; i++)
                {
                    ASMeasurementRecord val = measurements[i];

                    // Cancelling breaks this loop. Each later loop checks the same flag before its
                    // first record, so once cancel is set, none of the remaining kinds store
                    // anything either.
                    if (cancel)
                        break;

                    doneSoFar++;
                    // Measurements report progress every 100 records, while the other kinds below
                    // report every 10.
                    if (doneSoFar % 100 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = ms.FindIndex(lastPos, delegate(ASMeasurement meas) { return meas.CheckEqual(val); });
                    // The search starts at the index of the last match, not at zero, which keeps
                    // it short. It relies on the database rows coming back in the same order as
                    // these records. A record whose match lies before lastPos is not found here.
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO Measurement (Instrument, StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags)";
                        cmd.CommandText += " VALUES (@Instrument, @StartTime, @Duration, @LAeq, @LCPeak, @LAFMax, @L10, @L90, @Flags)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@StartTime", val.Time);
                        cmd.AddParameter("@Duration", (int)val.Duration.TotalSeconds);
                        cmd.AddParameter("@LAeq", val.LAeq);
                        cmd.AddParameter("@LCPeak", val.LCPeak);
                        cmd.AddParameter("@LAFMax", val.LAFMax);
                        cmd.AddParameter("@L10", val.L10);
                        cmd.AddParameter("@L90", val.L90);
                        // The raw flag byte is written, not the Overload boolean. Import, by
                        // contrast, writes 0 or 1.
                        cmd.AddParameter("@Flags", val.duration.flags.bFlags);
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                // Any DBException in this section is swallowed by the empty catch, which ends only
                // the measurement loop. The connection is closed, and the later sections reopen it
                // and still run.
                conn.Close();
            }

            // Each list is searched separately, so the skip-ahead position must start again at
            // zero for every kind.
            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < calibrations.Count; i++)
                {
                    ASCalibrationRecord val = calibrations[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = cs.FindIndex(lastPos, delegate(ASCalibration cal) { return cal.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO Calibration (Instrument, [Time], Level, Offset, Temperature)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @Level, @Offset, @Temp)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.Time);
                        cmd.AddParameter("@Level", val.Level);
                        cmd.AddParameter("@Offset", val.Offset);
                        cmd.AddParameter("@Temp", val.Temperature);
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }

            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < shutdowns.Count; i++)
                {
                    ASShutdownRecord val = shutdowns[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = ss.FindIndex(lastPos, delegate(ASShutdown x) { return x.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO [Shutdown] (Instrument, [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @UpTime, @Reason, @MinTemp, @MaxTemp, @MenuUsage, @ViewUsage)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.Time);
                        // The uptime is stored as whole seconds, whichever unit the record used.
                        // ASShutdown reads it back with TimeSpan.FromSeconds.
                        cmd.AddParameter("@UpTime", (int)val.UpTime.TotalSeconds);
                        // The enum and flag values are written as their raw unsigned numbers.
                        // LoadShutdowns casts them back from ints.
                        cmd.AddParameter("@Reason", (ushort)val.Reason);
                        cmd.AddParameter("@MinTemp", val.MinTemperature);
                        cmd.AddParameter("@MaxTemp", val.MaxTemperature);
                        cmd.AddParameter("@MenuUsage", (ushort)val.GuiMenuUsage);
                        cmd.AddParameter("@ViewUsage", (uint)val.GuiViewUsage);
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }

            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < capabilitiesChange.Count; i++)
                {
                    ASCapabilitiesChangeRecord val = capabilitiesChange[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = capas.FindIndex(lastPos, delegate(ASCapabilitiesChange x) { return x.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO CapabilitiesChange (Instrument, [Time], Serial, Type, Capabilities)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @Serial, @Type, @Capabilities)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.Time);
                        cmd.AddParameter("@Serial", val.serial);
                        cmd.AddParameter("@Type", val.instType);
                        // The CapAChunk is written as a blob of Marshal.SizeOf bytes.
                        // LoadCapabilitiesChange turns it back with BytesToStruct.
                        cmd.AddParameter("@Capabilities", StructToBytes(val.capabilities));
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }

            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < firmwareUpdate.Count; i++)
                {
                    ASFirmwareUpdateRecord val = firmwareUpdate[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = fws.FindIndex(lastPos, delegate(ASFirmwareUpdate x) { return x.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO FirmwareUpdate (Instrument, [Time], Version)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @Version)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.update.Time);
                        // The version is stored as text. ASFirmwareUpdate parses it again with new
                        // Version(string).
                        cmd.AddParameter("@Version", val.update.ToVersion_Application.ToString());
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }

            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < abnormalPackets.Count; i++)
                {
                    ASDebugAbnormalPacketRecord val = abnormalPackets[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = aps.FindIndex(lastPos, delegate(ASDebugAbnormalPacket x) { return x.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO DebugAbnormalPacket (Instrument, [Time], Count)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @Count)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.Time);
                        // The count is passed as a string, while LoadAbnormalPackets reads the
                        // Count column with GetInt.
                        cmd.AddParameter("@Count", val.AbnormalPacketCount.ToString());
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }
            lastPos = 0;

            try
            {
                conn.Open();

                for (int i = 0; i < exceptions.Count; i++)
                {
                    ASExceptionRecord val = exceptions[i];

                    if (cancel)
                        break;

                    doneSoFar++;
                    if (doneSoFar % 10 == 0)
                    {
                        spd((int)(((float)doneSoFar / (float)totalDone) * 100));
                    }
                    // If exist, don't try to rewrite, fail rapidly
                    /* -1 means not found */
                    int index = excs.FindIndex(lastPos, delegate(ASException x) { return x.CheckEqual(val); });
                    if (index < 0)
                    {
                        DBCommand cmd = new DBCommand();
                        cmd.CommandText = "INSERT INTO Exception (Instrument, [Time], Address, Message)";
                        cmd.CommandText += " VALUES (@Instrument, @Time, @Address, @Message)";
                        cmd.AddParameter("@Instrument", instId);
                        cmd.AddParameter("@Time", val.Time);
                        // The address is the eight-digit hex string from
                        // ASExceptionRecord.Address, and the message is the trimmed text.
                        cmd.AddParameter("@Address", val.Address);
                        cmd.AddParameter("@Message", val.Message);
                        conn.Execute(cmd);
                    }
                    else
                    {
                        lastPos = index;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
            }

            // After all seven sections, the connection object taken from core.AuditStoreDatabase
            // at the start is disposed.
            conn.Dispose();
        }

        /// <summary>
        /// Opens the connection, selects the rows of one instrument, and closes the connection
        /// again in finally. On a DBException, it returns whatever rows it had collected, which can
        /// be an empty list.
        /// </summary>
        static List<ASMeasurement> LoadMeasurements(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
        {
            List<ASMeasurement> idList = new List<ASMeasurement>();
            try
            {
                connection.Open();
                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    // Quick mode reads only the two key columns, and it ignores start and end.
                    prepCmd.CommandText = "SELECT StartTime, Duration FROM Measurement WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags FROM Measurement WHERE Instrument = @Instrument";
                    // The range filter is applied only when both bounds are given. BETWEEN
                    // includes both ends.
                    if (start != null && end != null)
                    {
                        prepCmd.CommandText += " AND [StartTime] BETWEEN @Start AND @End";
                        prepCmd.AddParameter("@Start", start.Value);
                        prepCmd.AddParameter("@End", end.Value);
                    }
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASMeasurement al;
                    if (quick == true)
                    {
                        // GetInt(1) holds the duration in whole seconds, as Store wrote it.
                        al = new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1));
                    }
                    else
                    {
                        al = new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1), reader.GetFloat(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetFloat(5), reader.GetFloat(6), reader.GetByte(7));
                    }
                    // Contains uses ASMeasurement.Equals, so a second row with the same start time
                    // and duration is dropped. The check scans the whole list for every row, so
                    // the cost grows with the square of the row count.
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Same pattern as LoadMeasurements, for the Calibration table. Rows are deduplicated on
        /// time alone, and the range filter is applied to [Time].
        /// </summary>
        static List<ASCalibration> LoadCalibrations(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
        {
            List<ASCalibration> idList = new List<ASCalibration>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM Calibration WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], Level, Offset FROM Calibration WHERE Instrument = @Instrument";
                    if (start != null && end != null)
                    {
                        prepCmd.CommandText += " AND [Time] BETWEEN @Start AND @End";
                        prepCmd.AddParameter("@Start", start.Value);
                        prepCmd.AddParameter("@End", end.Value);
                    }
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASCalibration al;
                    if (quick == true)
                    {
                        al = new ASCalibration(reader.GetDateTime(0));
                    }
                    else
                    {
                        al = new ASCalibration(reader.GetDateTime(0), reader.GetFloat(1), reader.GetFloat(2));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Loads shutdown rows for one instrument, with no date filter. Quick mode reads only the
        /// time, and rows with the same time are kept once.
        /// </summary>
        static List<ASShutdown> LoadShutdowns(DBConnection connection, int instrumentId, bool quick)
        {
            List<ASShutdown> idList = new List<ASShutdown>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM [Shutdown] WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage FROM [Shutdown] WHERE Instrument = @Instrument";
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASShutdown al;
                    if (quick == true)
                    {
                        al = new ASShutdown(reader.GetDateTime(0));
                    }
                    else
                    {
                        // The uptime, reason, menu and view columns are all read as ints and cast
                        // in the ASShutdown constructor. Temperatures come back as floats.
                        al = new ASShutdown(reader.GetDateTime(0), reader.GetInt(1), reader.GetInt(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetInt(5), reader.GetInt(6));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        static List<ASCapabilitiesChange> LoadCapabilitiesChange(DBConnection connection, int instrumentId, bool quick)
        {
            List<ASCapabilitiesChange> idList = new List<ASCapabilitiesChange>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM CapabilitiesChange WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], Serial, Type, Capabilities FROM CapabilitiesChange WHERE Instrument = @Instrument";
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASCapabilitiesChange al;
                    if (quick == true)
                    {
                        al = new ASCapabilitiesChange(reader.GetDateTime(0));
                    }
                    else
                    {
                        // The Capabilities blob is read through the indexer as a byte array and
                        // marshalled back into a CapAChunk.
                        al = new ASCapabilitiesChange(reader.GetDateTime(0), reader.GetString(1), reader.GetString(2), (CapAChunk)BytesToStruct((byte[])reader[3], typeof(CapAChunk)));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Loads firmware-update rows for one instrument. In full mode, the Version text is parsed,
        /// so a malformed value throws from the Version constructor.
        /// </summary>
        static List<ASFirmwareUpdate> LoadFirmwareUpdates(DBConnection connection, int instrumentId, bool quick)
        {
            List<ASFirmwareUpdate> idList = new List<ASFirmwareUpdate>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM FirmwareUpdate WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], Version FROM FirmwareUpdate WHERE Instrument = @Instrument";
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASFirmwareUpdate al;
                    if (quick == true)
                    {
                        al = new ASFirmwareUpdate(reader.GetDateTime(0));
                    }
                    else
                    {
                        al = new ASFirmwareUpdate(reader.GetDateTime(0), reader.GetString(1));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Loads abnormal-packet rows. [Count] is bracketed in the SELECT, and full mode reads it
        /// with GetInt.
        /// </summary>
        static List<ASDebugAbnormalPacket> LoadAbnormalPackets(DBConnection connection, int instrumentId, bool quick)
        {
            List<ASDebugAbnormalPacket> idList = new List<ASDebugAbnormalPacket>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], [Count] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASDebugAbnormalPacket al;
                    if (quick == true)
                    {
                        al = new ASDebugAbnormalPacket(reader.GetDateTime(0));
                    }
                    else
                    {
                        al = new ASDebugAbnormalPacket(reader.GetDateTime(0), reader.GetInt(1));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Loads exception rows. Full mode passes the Message and Address columns to the
        /// constructor in that order.
        /// </summary>
        static List<ASException> LoadExceptions(DBConnection connection, int instrumentId, bool quick)
        {
            List<ASException> idList = new List<ASException>();
            try
            {
                connection.Open();

                // Prepare the select command
                DBCommand prepCmd = new DBCommand();
                if (quick == true)
                {
                    prepCmd.CommandText = "SELECT [Time] FROM Exception WHERE Instrument = @Instrument";
                }
                else
                {
                    prepCmd.CommandText = "SELECT [Time], Message, Address FROM Exception WHERE Instrument = @Instrument";
                }
                prepCmd.AddParameter("@Instrument", instrumentId);
                DBReader reader = connection.ExecuteReader(prepCmd);

                while (reader.Read())
                {
                    ASException al;
                    if (quick == true)
                    {
                        al = new ASException(reader.GetDateTime(0));
                    }
                    else
                    {
                        al = new ASException(reader.GetDateTime(0), reader.GetString(1), reader.GetString(2));
                    }
                    if (!idList.Contains(al))
                    {
                        idList.Add(al);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return idList;
        }

        /// <summary>
        /// Finds the instrument by its serial and limits its stored start and end to the given
        /// year. Then it returns that instrument's full measurement rows inside that window. On a
        /// DBException, the result is an empty list.
        /// </summary>
        public static List<ASMeasurement> LoadMeasurements(GoldfishCore core, string instrument, int year)
        {
            DBConnection conn = core.AuditStoreDatabase;

            try
            {
                conn.Open();
                DateTime? start;
                DateTime? end;
                // If no instrument has the serial, instId is 0, and the load then selects rows
                // stored under instrument 0.
                int instId = FindInstrument(instrument, conn, out start, out end);
                LimitDatesByYear(year, ref start, ref end);
                // The list is returned from inside the try. The finally block still closes and
                // disposes the connection after the inner load has returned.
                return LoadMeasurements(conn, instId, false, start, end);
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return new List<ASMeasurement>();
        }

        /// <summary>
        /// The window is narrowed to the calendar year: from midnight on 1 January of year up to
        /// midnight on 1 January of the following year. If either instrument bound is missing, the
        /// whole year is used instead.
        /// </summary>
        private static void LimitDatesByYear(int year, ref DateTime? start, ref DateTime? end)
        {
            DateTime yearStart = new DateTime(year, 1, 1);
            DateTime yearEnd = new DateTime(year, 1, 1).AddYears(1);

            if (start != null && end != null)
            {
                // Only bounds that reach outside the year are pulled in. A start or end already
                // inside the year is kept.
                if (start < yearStart)
                {
                    start = yearStart;
                }

                if (end > yearEnd)
                {
                    end = yearEnd;
                }
            }
            else
            {
                start = yearStart;
                end = yearEnd;
            }
        }

        /// <summary>
        /// Same steps as the year load of measurements, applied to the Calibration table.
        /// </summary>
        public static List<ASCalibration> LoadCalibrations(GoldfishCore core, string instrument, int year)
        {
            DBConnection conn = core.AuditStoreDatabase;

            try
            {
                conn.Open();
                DateTime? start;
                DateTime? end;
                int instId = FindInstrument(instrument, conn, out start, out end);
                LimitDatesByYear(year, ref start, ref end);

                return LoadCalibrations(conn, instId, false, start, end);
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return new List<ASCalibration>();
        }

        /// <summary>
        /// Does not open or close the connection, so the caller must already have it open. It
        /// returns 0 when no row matches the serial. start and end stay null when no row matches,
        /// or when their column is null.
        /// </summary>
        static int FindInstrument(string instrument, DBConnection connection, out DateTime? start, out DateTime? end)
        {
            int instId = 0;
            start = null;
            end = null;

            DBCommand cmdInst = new DBCommand();
            cmdInst.CommandText = "SELECT ID, Start, [End] FROM Instrument WHERE Serial = @Serial";
            cmdInst.AddParameter("@Serial", instrument);
            DBReader reader = connection.ExecuteReader(cmdInst);
            if (reader.Read())
            {
                instId = reader.GetInt(0);
                // The column value is compared with null before GetDateTime is called, so a bound
                // stays unset unless the column holds something.
                if (reader[1] != null)
                    start = reader.GetDateTime(1);
                if (reader[2] != null)
                    end = reader.GetDateTime(2);
            }
            reader.Close();
            reader.Dispose();
            return instId;
        }

        /// <summary>
        /// Returns every stored serial, in the order the database returns them. On a DBException,
        /// the list holds whatever was read before the error.
        /// </summary>
        public static List<string> LoadInstruments(GoldfishCore core)
        {
            DBConnection conn = core.AuditStoreDatabase;
            List<string> instruments = new List<string>();

            try
            {
                conn.Open();
                DBCommand cmdInst = new DBCommand();
                cmdInst.CommandText = "SELECT Serial FROM Instrument";
                DBReader reader = conn.ExecuteReader(cmdInst);
                while (reader.Read())
                {
                    instruments.Add(reader.GetString(0));
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return instruments;
        }

        /// <summary>
        /// Returns the id of the instrument row for this file. It first looks the row up by the CPU
        /// id from originalHeader, and inserts a new row when there is none. Unlike the record
        /// loads, a database error here is rethrown wrapped.
        /// </summary>
        int StoreInstrument(DBConnection connection, DateTime? start, DateTime? end)
        {
            int instId = 0;

            try
            {
                connection.Open();

                DBCommand cmdInst = new DBCommand();
                cmdInst.CommandText = "SELECT ID FROM Instrument WHERE CPU = @CPU";
                cmdInst.AddParameter("@CPU", originalHeader.CpuId);
                DBReader reader = connection.ExecuteReader(cmdInst);
                if (reader.Read())
                {
                    instId = reader.GetInt(0);
                    // The reader is closed before the update, because the same connection is then
                    // used to execute another command.
                    reader.Close();
                    reader.Dispose();

                    // Exists, update some elements (serial/type/start/end)
                    cmdInst = new DBCommand();
                    // An existing row keeps its original fields. Only the serial, type and the
                    // start and end bounds are overwritten, and a missing bound sets the column to
                    // null.
                    cmdInst.CommandText = "UPDATE Instrument SET Serial = @Serial, Type = @Type, Start = @Start, [End] = @End";
                    cmdInst.CommandText += " WHERE ID = @ID";
                    if (start.HasValue)
                        cmdInst.AddParameter("@Start", start.Value);
                    else
                        cmdInst.AddParameter("@Start", null);
                    if (end.HasValue)
                        cmdInst.AddParameter("@End", end.Value);
                    else
                        cmdInst.AddParameter("@End", null);
                    cmdInst.AddParameter("@Serial", updatedHeader.serial);
                    cmdInst.AddParameter("@Type", updatedHeader.instType);
                    cmdInst.AddParameter("@ID", instId);
                    connection.Execute(cmdInst);
                }
                else
                {
                    reader.Close();
                    reader.Dispose();

                    // Not found, create a new one
                    cmdInst = new DBCommand();
                    // A new row takes its original type, serial, creation date, board revision,
                    // version and capabilities from originalHeader. Its current serial and type
                    // come from updatedHeader.
                    cmdInst.CommandText = "INSERT INTO Instrument (Serial, Type, CPU, OriginalType, OriginalSerial, CreationDate, BoardRevision, Version, Capabilities, Start, [End])";
                    cmdInst.CommandText += " VALUES (@Serial, @Type, @CPU, @OriginalType, @OriginalSerial, @CreationDate, @BoardRevision, @Version, @Capabilities, @Start, @End)";
                    cmdInst.AddParameter("@OriginalType", originalHeader.instType);
                    cmdInst.AddParameter("@OriginalSerial", originalHeader.serial);
                    cmdInst.AddParameter("@CPU", originalHeader.CpuId);
                    cmdInst.AddParameter("@CreationDate", originalHeader.CreationDate);
                    cmdInst.AddParameter("@BoardRevision", originalHeader.boardRev);
                    cmdInst.AddParameter("@Version", originalHeader.FirmwareVersion.ToString());
                    cmdInst.AddParameter("@Capabilities", StructToBytes(originalHeader.capabilities));
                    if (start.HasValue)
                        cmdInst.AddParameter("@Start", start.Value);
                    else
                        cmdInst.AddParameter("@Start", null);
                    if (end.HasValue)
                        cmdInst.AddParameter("@End", end.Value);
                    else
                        cmdInst.AddParameter("@End", null);
                    cmdInst.AddParameter("@Serial", updatedHeader.serial);
                    cmdInst.AddParameter("@Type", updatedHeader.instType);
                    // The new id is fetched only when exactly one row was inserted. Otherwise
                    // instId stays 0.
                    if (connection.Execute(cmdInst) == 1)
                    {
                        instId = connection.GetLastIdentifier(null);
                    }
                }
            }
            catch (DBException dbex)
            {
                throw new Exception("Cannot store instrument", dbex);
            }
            finally
            {
                connection.Close();
            }
            return instId;
        }

        /// <summary>
        /// Returns the stored measurement for a serial and start time. It returns null when the
        /// instrument is unknown, when either bound of the instrument is missing, when the time
        /// lies outside the bounds, or when no row matches.
        /// </summary>
        public static ASMeasurement? CheckMeasurement(GoldfishCore core, string instrument, DateTime time, TimeSpan duration)
        {
            DBConnection conn = core.AuditStoreDatabase;

            try
            {
                conn.Open();
                DateTime? start;
                DateTime? end;
                int instId = FindInstrument(instrument, conn, out start, out end);

                if (instId == 0)     // Not found
                    return null;
                else
                {
                    if (start != null && end != null)
                    {
                        // Both bounds are inclusive. A time equal to start or to end is accepted.
                        if (time < start.Value || time > end.Value)     // Off limits
                            return null;
                    }
                    else
                        return null;    // Off limits
                }

                List<ASMeasurement> measList = new List<ASMeasurement>();

                // Assume instrument exists already
                DBCommand cmd = new DBCommand();
                // Rows must match the start time exactly. The duration argument is used only to
                // choose among several rows that share this time.
                cmd.CommandText = "SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags FROM Measurement WHERE Instrument = @Instrument AND StartTime = @StartTime";
                cmd.AddParameter("@Instrument", instId);
                cmd.AddParameter("@StartTime", time);
                DBReader reader = conn.ExecuteReader(cmd);

                while (reader.Read())
                {
                    measList.Add(new ASMeasurement(reader.GetDateTime(0), reader.GetInt(1), reader.GetFloat(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetFloat(5), reader.GetFloat(6), reader.GetByte(7)));
                }
                reader.Close();
                reader.Dispose();

                if (measList.Count == 1)
                    return measList[0];
                else if (measList.Count > 1)
                {
                    // With several rows, the first one whose whole-second duration equals the
                    // argument wins, and the first row is the fallback. For example, with stored
                    // durations of 60 and 300, an argument of 300 s picks the second row, and 120
                    // s picks the first.
                    ASMeasurement? meas = measList[0];  // if we don't find it, use first measurement

                    for (int i = 1; i < measList.Count; i++)
                    {
                        if ((int)measList[i].Duration.TotalSeconds == (int)duration.TotalSeconds)
                        {
                            meas = measList[i];
                            break;
                        }
                    }

                    return meas;
                }
                else
                    return null;
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Same checks as CheckMeasurement, for calibrations at an exact time.
        /// </summary>
        public static ASCalibration? CheckCalibration(GoldfishCore core, string instrument, DateTime time)
        {
            DBConnection conn = core.AuditStoreDatabase;

            try
            {
                conn.Open();
                DateTime? start;
                DateTime? end;
                int instId = FindInstrument(instrument, conn, out start, out end);

                if (instId == 0)     // Not found
                    return null;
                else
                {
                    if (start != null && end != null)
                    {
                        if (time < start.Value || time > end.Value)     // Off limits
                            return null;
                    }
                    else
                        return null;    // Off limits
                }

                List<ASCalibration> calList = new List<ASCalibration>();

                // Assume instrument exists already
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT [Time], Level, Offset FROM Calibration WHERE Instrument = @Instrument AND [Time] = @Time";
                cmd.AddParameter("@Instrument", instId);
                cmd.AddParameter("@Time", time);
                DBReader reader = conn.ExecuteReader(cmd);

                while (reader.Read())
                {
                    calList.Add(new ASCalibration(reader.GetDateTime(0), reader.GetFloat(1), reader.GetFloat(2)));
                }
                reader.Close();
                reader.Dispose();

                // When several rows share the time, the first one returned is used, exactly as
                // when there is only one.
                if (calList.Count == 1)
                    return calList[0];
                else if (calList.Count > 1)
                    return calList[0];
                else
                    return null;
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Two NaN values compare as equal. Otherwise the values are equal when they differ by no
        /// more than 0.015, which allows for the rounding to 2 decimals done on load.
        /// </summary>
        /// <summary>
        /// An instrument row of the audit store, as the cloud copy of the store carries it.
        /// </summary>
        public class ASInstrument
        {
            /// <summary>
            /// Id is not used by Import, which looks up or assigns the row id itself.
            /// </summary>
            public int Id { get; set; }
            public string Serial { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Import looks up the instrument by this value, as Store does with the header's CPU id
            /// string.
            /// </summary>
            public string CpuId { get; set; }
            public string OriginalSerial { get; set; }
            public string OriginalType { get; set; }
            public DateTime CreationDate { get; set; }
            public string BoardRevision { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// The capabilities are written as the blob exactly as given. They are not marshalled
            /// through CapAChunk.
            /// </summary>
            public byte[] Capabilities { get; set; }
            /// <summary>
            /// Start and End are not nullable, so Import always writes both bounds.
            /// </summary>
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
        }

        /// <summary>
        /// Stores records that came from the cloud copy of the store. The instrument is found by its
        /// CPU id, as Store finds it, and added with its capability changes when it isn't there.
        /// Measurements and calibrations already held (same time and duration, same time) are
        /// skipped.
        /// </summary>
        public static void Import(DBConnection connection, ASInstrument instrument, IList<ASCapabilitiesChange> capabilities, IList<ASMeasurement> measurements, IList<ASCalibration> calibrations)
        {
            // A value of 0 after the lookup means the instrument is not in the database yet.
            int instId = 0;
            try
            {
                connection.Open();

                DBCommand cmdInst = new DBCommand("SELECT ID FROM Instrument WHERE CPU = @CPU");
                cmdInst.AddParameter("@CPU", instrument.CpuId);
                // The using block disposes the reader before the same connection is used for the
                // insert.
                using (DBReader reader = connection.ExecuteReader(cmdInst))
                {
                    if (reader.Read())
                        instId = reader.GetInt(0);
                }

                if (instId == 0)
                {
                    cmdInst = new DBCommand("INSERT INTO Instrument (Serial, Type, CPU, OriginalType, OriginalSerial, CreationDate, BoardRevision, Version, Capabilities, Start, [End])" +
                        " VALUES (@Serial, @Type, @CPU, @OriginalType, @OriginalSerial, @CreationDate, @BoardRevision, @Version, @Capabilities, @Start, @End)");
                    cmdInst.AddParameter("@Serial", instrument.Serial);
                    cmdInst.AddParameter("@Type", instrument.Type);
                    cmdInst.AddParameter("@CPU", instrument.CpuId);
                    cmdInst.AddParameter("@OriginalType", instrument.OriginalType);
                    cmdInst.AddParameter("@OriginalSerial", instrument.OriginalSerial);
                    cmdInst.AddParameter("@CreationDate", instrument.CreationDate);
                    cmdInst.AddParameter("@BoardRevision", instrument.BoardRevision);
                    cmdInst.AddParameter("@Version", instrument.Version);
                    cmdInst.AddParameter("@Capabilities", instrument.Capabilities);
                    cmdInst.AddParameter("@Start", instrument.Start);
                    cmdInst.AddParameter("@End", instrument.End);
                    if (connection.Execute(cmdInst) == 1)
                        instId = connection.GetLastIdentifier(null);

                    // Capability changes are inserted only together with a new instrument. When
                    // the instrument already exists, the capabilities argument is ignored.
                    if (capabilities != null)
                    {
                        foreach (ASCapabilitiesChange capa in capabilities)
                        {
                            DBCommand cmd = new DBCommand("INSERT INTO CapabilitiesChange (Instrument, [Time], Serial, Type, Capabilities) VALUES (@Instrument, @Time, @Serial, @Type, @Capabilities)");
                            cmd.AddParameter("@Instrument", instId);
                            cmd.AddParameter("@Time", capa.Time);
                            cmd.AddParameter("@Serial", capa.Serial);
                            cmd.AddParameter("@Type", capa.Type);
                            cmd.AddParameter("@Capabilities", StructToBytes(capa.Capabilities));
                            connection.Execute(cmd);
                        }
                    }
                }
            }
            catch (DBException dbex)
            {
                // Any database error while finding or creating the instrument is rethrown wrapped,
                // so no measurements or calibrations are imported.
                throw new Exception("Cannot store instrument", dbex);
            }
            finally
            {
                connection.Close();
            }

            // Full loads are needed here, not quick ones, because the measurements are compared
            // with Contains on the complete values. The connection is closed at this point because
            // each load opens and closes it.
            List<ASMeasurement> ms = LoadMeasurements(connection, instId, false, null, null);
            List<ASCalibration> cs = LoadCalibrations(connection, instId, false, null, null);
            try
            {
                connection.Open();

                foreach (ASMeasurement val in measurements)
                {
                    // Contains uses ASMeasurement.Equals, so a measurement with the same start
                    // time and duration is skipped whatever its levels.
                    if (ms.Contains(val))
                        continue;

                    DBCommand cmd = new DBCommand("INSERT INTO Measurement (Instrument, StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags)" +
                        " VALUES (@Instrument, @StartTime, @Duration, @LAeq, @LCPeak, @LAFMax, @L10, @L90, @Flags)");
                    cmd.AddParameter("@Instrument", instId);
                    cmd.AddParameter("@StartTime", val.Time);
                    cmd.AddParameter("@Duration", (int)val.Duration.TotalSeconds);
                    cmd.AddParameter("@LAeq", val.LAeq);
                    cmd.AddParameter("@LCPeak", val.LCPeak);
                    cmd.AddParameter("@LAFMax", val.LAFMax);
                    cmd.AddParameter("@L10", val.L10);
                    cmd.AddParameter("@L90", val.L90);
                    // Only the overload state survives, written as 1 or 0. Store writes the raw
                    // flag byte.
                    cmd.AddParameter("@Flags", val.Overload ? 1 : 0);
                    connection.Execute(cmd);
                }

                foreach (ASCalibration val in calibrations)
                {
                    // Calibrations are skipped on an equal time alone.
                    if (cs.Exists(x => x.Time == val.Time))
                        continue;

                    // No temperature is written here, because ASCalibration does not carry one.
                    DBCommand cmd = new DBCommand("INSERT INTO Calibration (Instrument, [Time], Level, Offset) VALUES (@Instrument, @Time, @Level, @Offset)");
                    cmd.AddParameter("@Instrument", instId);
                    cmd.AddParameter("@Time", val.Time);
                    cmd.AddParameter("@Level", val.Level);
                    cmd.AddParameter("@Offset", val.Offset);
                    connection.Execute(cmd);
                }
            }
            finally
            {
                // This block has no catch, so a DBException raised while inserting records reaches
                // the caller after the connection is closed.
                connection.Close();
            }
        }

        public static bool AlmostEqual(float a, float b)
        {
            // When only one argument is NaN, the difference is NaN and the comparison with 0.015
            // is false, so NaN never equals a number. For example, 84.46 and 84.47 compare as
            // equal.
            if (Single.IsNaN(a) && Single.IsNaN(b))
            {
                return true;
            }
            else
            {
                return Math.Abs(a - b) <= 0.015;
            }
        }

        #endregion

        /// <summary>
        /// Store calls this with the integer percentage computed from doneSoFar and totalDone, on
        /// the thread that runs Store.
        /// </summary>
        public delegate void StoreProgressDelegate(int progress);
    }
}
