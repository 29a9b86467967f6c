/*
 * Represents an all-day scheduler appointment tied to a day template and to a set of weekdays. The
 * weekdays live in a dictionary in which a missing key reads as false. The seven bool properties
 * are thin wrappers over GetDay and SetDay for binding, while AddDay and AddDays fill the map.
 * Colour, highlight, subject and category read through the template, so DayTemplate must be set
 * first.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls.ScheduleView;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvoZo.Betta.GUI.Data
{
    public class CalendarWeekItem : Appointment
    {
        private CalendarDay dayTemplate;
        /// <summary>
        /// Maps each weekday to a selected flag; absent entries and false entries both count as not
        /// selected.
        /// </summary>
        private Dictionary<DayOfWeek, bool> days;

        public CalendarWeekItem()
        {
            days = new Dictionary<DayOfWeek, bool>();
        }

        public Color Colour
        {
            get { return dayTemplate.Colour; }
        }

        public bool IsHighlighted
        {
            get
            {
                return dayTemplate.IsHighlighted;
            }
        }

        public CalendarDay DayTemplate
        {
            get
            {
                return this.dayTemplate;
            }
            set
            {
                this.dayTemplate = value;
            }
        }

        public string Name
        {
            get;
            set;
        }

        public ICommand EditCommand
        {
            get;
            set;
        }

        public ICommand DeleteCommand
        {
            get;
            set;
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
                return dayTemplate.ToString();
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
                // Rebuilt on each read from the template's colour.
                return new Telerik.Windows.Controls.Category() { CategoryBrush = new System.Windows.Media.SolidColorBrush(dayTemplate.Colour) };
            }
            set
            {
                // do nothing;
            }
        }

        public override string ToString()
        {
            return this.dayTemplate.ToString();
        }

        internal void AddDay(DayOfWeek dayOfWeek)
        {
            // Only inserts: a weekday already present, even as false, is left unchanged, so SetDay
            // is needed to turn it back on.
            if (!days.ContainsKey(dayOfWeek))
                days.Add(dayOfWeek, true);
        }

        internal void AddDays(Dictionary<DayOfWeek, bool> newdays)
        {
            foreach (var item in newdays)
            {
                // Dictionary.Add throws on a key that is already present, so newdays must not
                // overlap the days already held.
                days.Add(item.Key, item.Value);
            }
        }

        internal Dictionary<DayOfWeek, bool> GetDays()
        {
            // Returns the live dictionary, so changes made by the caller alter this item's days
            // directly.
            return days;
        }

        internal void SetDay(DayOfWeek dayOfWeek, bool value)
        {
            // Inserts or overwrites, so unlike AddDay this can turn a day off as well as on.
            if (!days.ContainsKey(dayOfWeek))
                days.Add(dayOfWeek, value);
            else
                days[dayOfWeek] = value;
        }

        internal bool GetDay(DayOfWeek dayOfWeek)
        {
            // The key check guards the indexer, which would throw for a weekday never set.
            return days.ContainsKey(dayOfWeek) && days[dayOfWeek];
        }

        public bool Monday
        {
            // Each weekday property routes through GetDay and SetDay, and its setter raises no
            // change notification of its own.
            get { return GetDay(DayOfWeek.Monday); }
            set { SetDay(DayOfWeek.Monday, value); }
        }
        public bool Tuesday
        {
            get { return GetDay(DayOfWeek.Tuesday); }
            set { SetDay(DayOfWeek.Tuesday, value); }
        }
        public bool Wednesday
        {
            get { return GetDay(DayOfWeek.Wednesday); }
            set { SetDay(DayOfWeek.Wednesday, value); }
        }
        public bool Thursday
        {
            get { return GetDay(DayOfWeek.Thursday); }
            set { SetDay(DayOfWeek.Thursday, value); }
        }
        public bool Friday
        {
            get { return GetDay(DayOfWeek.Friday); }
            set { SetDay(DayOfWeek.Friday, value); }
        }
        public bool Saturday
        {
            get { return GetDay(DayOfWeek.Saturday); }
            set { SetDay(DayOfWeek.Saturday, value); }
        }
        public bool Sunday
        {
            get { return GetDay(DayOfWeek.Sunday); }
            set { SetDay(DayOfWeek.Sunday, value); }
        }
    }
}
