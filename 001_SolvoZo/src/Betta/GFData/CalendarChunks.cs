using System;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// "cdta": the calendar timer's day templates. Each template puts up to six time slots of the
    /// "ctt" record (by their 1-based position, 0 for none) on a run of days from its start, and
    /// repeats the run after its period (none when zero). A template of no days is unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CdtAChunk
    {
        public const int TEMPLATE_COUNT = 16;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = TEMPLATE_COUNT)]
        public CalendarTemplate[] Templates = new CalendarTemplate[TEMPLATE_COUNT];

        public CdtAChunk()
        {
            for (int i = 0; i < Templates.Length; i++)
                Templates[i].Slots = new ushort[CalendarTemplate.SLOTS];
        }
    }

    /// <summary>
    /// "ctta": the calendar timer's time slots, in the order the templates number them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CttAChunk
    {
        public const int SLOT_COUNT = CdtAChunk.TEMPLATE_COUNT * CalendarTemplate.SLOTS;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SLOT_COUNT)]
        public CalendarSlot[] Slots = new CalendarSlot[SLOT_COUNT];
    }

    /// <summary>
    /// One day template of the calendar timer (see CdtAChunk). Times are seconds; the start is
    /// seconds since 1970-01-01 (instrument local time).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalendarTemplate
    {
        public const int SLOTS = 6;

        public static readonly CalendarTemplate BLANK = new CalendarTemplate() { Slots = new ushort[SLOTS] };

        private uint startTime;
        private ushort duration;
        private uint repeatPeriod;
        private byte highPriority;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SLOTS)]
        public ushort[] Slots;

        public DateTime StartTime
        {
            get { return ChunkReader.Epoch.AddSeconds(startTime); }
            set { startTime = (uint)(value - ChunkReader.Epoch).TotalSeconds; }
        }

        /// <summary>The number of days the template covers, both ends included.</summary>
        public int Duration
        {
            get { return duration; }
            set { duration = (ushort)value; }
        }

        public TimeSpan RepeatPeriod
        {
            get { return TimeSpan.FromSeconds(repeatPeriod); }
            set { repeatPeriod = (uint)value.TotalSeconds; }
        }

        public bool HighPriority
        {
            get { return highPriority != 0; }
            set { highPriority = (byte)(value ? 1 : 0); }
        }

        public bool IsEnabled
        {
            get { return duration > 0; }
        }
    }

    /// <summary>
    /// One time slot of the calendar timer: how long it lasts, how the instrument measures in it
    /// (zero: not at all; the slot's own length: one measurement; else measurements of that
    /// length, one after another) and which triggers are on in it (indexed by trigger).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalendarSlot
    {
        public static readonly CalendarSlot BLANK = new CalendarSlot();

        private uint duration;
        private uint measurementDuration;
        private ushort triggers;

        public TimeSpan Duration
        {
            get { return TimeSpan.FromSeconds(duration); }
            set { duration = (uint)value.TotalSeconds; }
        }

        /// <summary>
        /// TimeSpan.MaxValue (one measurement, as the calendar screens show it) is kept as the
        /// largest length a slot can hold.
        /// </summary>
        public TimeSpan MeasurementDuration
        {
            get { return measurementDuration == uint.MaxValue ? TimeSpan.MaxValue : TimeSpan.FromSeconds(measurementDuration); }
            set { measurementDuration = value == TimeSpan.MaxValue ? uint.MaxValue : (uint)value.TotalSeconds; }
        }

        public bool this[int trigger]
        {
            get { return (triggers & (1 << trigger)) != 0; }
            set
            {
                if (value)
                    triggers |= (ushort)(1 << trigger);
                else
                    triggers &= (ushort)~(1 << trigger);
            }
        }
    }
}
