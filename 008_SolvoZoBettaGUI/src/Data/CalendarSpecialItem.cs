/*
 * Represents an all-day scheduler appointment tied to a day template and a list of specific dates.
 * Colour, highlight state, subject and category all read through the template, so DayTemplate must
 * be set before any of them is read. The caller supplies the edit, delete and add commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls.ScheduleView;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvoZo.Betta.GUI.Data
{
    public class CalendarSpecialItem : Appointment
    {
        private CalendarDay dayTemplate;

        /// <summary>
        /// An observable collection, so bound views see each added date.
        /// </summary>
        private ObservableCollection<DateTime> dates;

        public CalendarSpecialItem()
        {
            this.dates = new ObservableCollection<DateTime>();
        }

        public Color Colour
        {
            get { return dayTemplate.Colour; }
        }

        public bool IsHighlighted
        {
            get
            {
                // Read-only here; it changes only through the template's own IsHighlighted setter,
                // which raises the change notification.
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

        public ICommand AddCommand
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
                // A new category and brush are built on every read from the template's colour.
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

        /// <summary>
        /// Appends without checking for duplicates, so the same date may appear more than once.
        /// </summary>
        internal void AddDate(DateTime dateTime)
        {
            this.dates.Add(dateTime);
        }

        public ObservableCollection<DateTime> Dates
        {
            get
            {
                return this.dates;
            }
        }

        /// <summary>
        /// Adds the dates one at a time, so each one raises its own collection change.
        /// </summary>
        public void AddDates(IEnumerable<DateTime> dates)
        {
            foreach (var item in dates)
            {
                this.dates.Add(item);
            }
        }
    }
}
