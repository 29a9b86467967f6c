/*
 * Converts between a stored calendar template and an all-day scheduler appointment. ToSettings
 * flattens the day template's slots into a caller-supplied shared list and records their one-based
 * positions in six fixed entries. FromSettings rebuilds a fresh CalendarDay from those positions.
 * The span in days maps to Start and End, and the repeat period maps to a daily or weekly
 * recurrence rule. Setters for subject, time zone, category and all-day state do nothing, so
 * scheduler edits to them are ignored.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls.ScheduleView;

namespace SolvoZo.Betta.GUI.Data
{
    public class CalendarItem : Appointment
    {
        private bool highPriority;
        private CalendarDay dayTemplate;

        
        public CalendarItem()
            : base()
        {
        }

        public CalendarDay DayTemplate
        {
            get
            {
                return dayTemplate;
            }
            set
            {
                dayTemplate = value;
            }
        }

        public bool HighPriority
        {
            get
            {
                return highPriority;
            }
            set
            {
                highPriority = value;
            }
        }

        public GFData.CalendarTemplate ToSettings(List<GFData.CalendarSlot> slots)
        {
            GFData.CalendarTemplate rtn = new GFData.CalendarTemplate();
            rtn.StartTime = this.Start;
            // Counts whole days inclusively: a Start on day 3 and an End on day 5 give 2 + 1 = 3.
            // FromSettings reverses this by adding Duration - 1 days.
            rtn.Duration = (int)this.End.Subtract(this.Start).TotalDays + 1;
            rtn.HighPriority = highPriority;
            if (this.RecurrenceRule != null)
            {
                // Any frequency other than weekly is stored as a one-day period.
                if (this.RecurrenceRule.Pattern.Frequency == RecurrenceFrequency.Weekly)
                {
                    rtn.RepeatPeriod = TimeSpan.FromDays(7);
                }
                else
                {
                    rtn.RepeatPeriod = TimeSpan.FromDays(1);
                }
            }
            else
            {
                rtn.RepeatPeriod = TimeSpan.Zero;
            }
            // Unused positions stay 0, which FromSettings skips; the day template can contribute
            // at most six items here.
            rtn.Slots = new UInt16[6];
            for (int s = 0; s < 6; s++)
                rtn.Slots[s] = 0;
            for (int x = 0; x < dayTemplate.items.Count; x++)
            {
                // The slot list is appended to and never searched, so its count right after the
                // add is the new slot's one-based position. For example, with 4 slots already
                // present, two template items get 5 and 6.
                slots.Add(dayTemplate.items[x]);
                rtn.Slots[x] = (UInt16)slots.Count;
            }
            return rtn;
        }

        public void FromSettings(GFData.CalendarTemplate ct, GFData.CalendarSlot[] slots, out CalendarDay day)
        {
            this.Start = ct.StartTime;
            if (ct.Duration == 1)
                this.End = this.Start;
            else
                this.End = this.Start.AddDays(ct.Duration - 1);
            this.highPriority = ct.HighPriority;
            // Only periods of exactly 1 or 7 days produce a rule; zero or any other length leaves
            // the item non-recurring.
            if (ct.RepeatPeriod.Days == 1)
            {
                RecurrenceDays days = RecurrenceDays.EveryDay;
                RecurrenceFrequency frequency = RecurrenceFrequency.Daily;
                this.RecurrenceRule = new RecurrenceRule(new RecurrencePattern(this.Start.Day, days, frequency, 1, null, null));
            }
            else if (ct.RepeatPeriod.Days == 7)
            {
                // Weekly repeats fall on the weekday of Start.
                RecurrenceDays days = RecurrenceDaysExtensions.GetRecurrenceDay(this.Start.DayOfWeek);
                RecurrenceFrequency frequency = RecurrenceFrequency.Weekly;
                this.RecurrenceRule = new RecurrenceRule(new RecurrencePattern(this.Start.Day, days, frequency, 1, null, null));
            }
            else
            {
                this.RecurrenceRule = null;
            }
            // Each call builds a new CalendarDay, which also takes the next colour from the shared
            // counter.
            day = new CalendarDay();
            foreach (UInt16 item in ct.Slots)
            {
                // Indices are one-based; 0 and values past the end of the array are dropped rather
                // than raising an error.
                if (item > 0 && item <= slots.Length)
                    day.items.Add(slots[item - 1]);
            }
            this.dayTemplate = day;
        }

        public override bool IsAllDayEvent
        {
            get
            {
                return true;
            }
            set
            {
                // do nothing;
            }
        }

        public override string Subject
        {
            get
            {
                return "";
            }
            set
            {
                // do nothing;
            }
        }

        public override TimeZoneInfo TimeZone
        {
            get
            {
                return TimeZoneInfo.Local;
            }
            set
            {
                // do nothing;
            }
        }

        public override Telerik.Windows.Controls.ICategory Category
        {
            get
            {
                // A new category and brush are built on every read from the template's colour, so
                // DayTemplate must be set first.
                return new Telerik.Windows.Controls.Category() { CategoryBrush = new System.Windows.Media.SolidColorBrush(dayTemplate.Colour) };
            }
            set
            {
                // do nothing;
            }
        }
    }
}
