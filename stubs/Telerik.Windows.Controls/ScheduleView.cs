// Stand-in for Telerik UI for WPF ScheduleView: the schedule is a list of its appointments (by
// subject); selecting one selects the appointment. No calendar layout engine is rebuilt.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls.ScheduleView;

namespace Telerik.Windows.Controls
{
    public interface ICategory
    {
        string CategoryName { get; }
        Brush CategoryBrush { get; }
    }

    public class Category : ICategory
    {
        public string CategoryName { get; set; }
        public string DisplayName { get; set; }
        public Brush CategoryBrush { get; set; }
    }

    public abstract class ViewDefinitionBase : DependencyObject
    {
        public string Title { get; set; }
    }

    public class DayViewDefinition : ViewDefinitionBase { }
    public class WeekViewDefinition : ViewDefinitionBase { }
    public class MonthViewDefinition : ViewDefinitionBase { }

    public class RadScheduleView : ListBox
    {
        private readonly ObservableCollection<ViewDefinitionBase> viewDefinitions = new ObservableCollection<ViewDefinitionBase>();

        public RadScheduleView()
        {
            DisplayMemberPath = "Subject";
            base.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource != this) return;
                if (AppointmentSelectionChanged != null) AppointmentSelectionChanged(this, e);
            };
        }

        public ObservableCollection<ViewDefinitionBase> ViewDefinitions { get { return viewDefinitions; } }
        public IEnumerable AppointmentsSource { get { return ItemsSource; } set { ItemsSource = value; } }
        public object SelectedAppointment { get { return SelectedItem; } set { SelectedItem = value; } }

        public event SelectionChangedEventHandler AppointmentSelectionChanged;
        public event EventHandler<AppointmentEditedEventArgs> AppointmentEdited;
        /// <summary>
        /// ShowDialog is never raised in this stub, while Telerik raises it before showing its edit
        /// dialogs.
        /// </summary>
        public event EventHandler<ShowDialogEventArgs> ShowDialog;

        /// <summary>Tells the listeners that an appointment was changed.</summary>
        protected void OnAppointmentEdited(IAppointment appointment)
        {
            if (AppointmentEdited != null) AppointmentEdited(this, new AppointmentEditedEventArgs(appointment));
        }
    }
}

namespace Telerik.Windows.Controls.ScheduleView
{
    public interface IAppointment
    {
        DateTime Start { get; set; }
        DateTime End { get; set; }
        string Subject { get; set; }
    }

    [Flags]
    public enum RecurrenceDays
    {
        None = 0, Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64,
        WeekDays = Monday | Tuesday | Wednesday | Thursday | Friday,
        WeekendDays = Saturday | Sunday,
        EveryDay = WeekDays | WeekendDays
    }

    public enum RecurrenceFrequency { None, Secondly, Minutely, Hourly, Daily, Weekly, Monthly, Yearly }

    public static class RecurrenceDaysExtensions
    {
        public static RecurrenceDays GetRecurrenceDay(this DayOfWeek day)
        {
            return (RecurrenceDays)(1 << (int)day);
        }
    }

    public class RecurrencePattern
    {
        public RecurrencePattern() { }
        public RecurrencePattern(int? dayOfMonth, RecurrenceDays daysOfWeekMask, RecurrenceFrequency frequency, int interval, int? dayOrdinal, int? monthOfYear)
        {
            DayOfMonth = dayOfMonth; DaysOfWeekMask = daysOfWeekMask; Frequency = frequency; Interval = interval; DayOrdinal = dayOrdinal; MonthOfYear = monthOfYear;
        }
        public int? DayOfMonth { get; set; }
        public RecurrenceDays DaysOfWeekMask { get; set; }
        public RecurrenceFrequency Frequency { get; set; }
        public int Interval { get; set; } = 1;
        public int? DayOrdinal { get; set; }
        public int? MonthOfYear { get; set; }
    }

    public class RecurrenceRule
    {
        public RecurrenceRule(RecurrencePattern pattern) { Pattern = pattern; }
        public RecurrencePattern Pattern { get; set; }
    }

    public static class AppointmentExtensions
    {
        /// <summary>How long the appointment lasts.</summary>
        public static TimeSpan Duration(this IAppointment appointment)
        {
            return appointment.End - appointment.Start;
        }
    }

    public class Appointment : IAppointment
    {
        public virtual RecurrenceRule RecurrenceRule { get; set; }
        public virtual DateTime Start { get; set; }
        public virtual DateTime End { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
        public virtual bool IsAllDayEvent { get; set; }
        public virtual TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Local;
        public virtual ICategory Category { get; set; }
        public override string ToString() { return Subject; }
    }

    public class AppointmentEditedEventArgs : RadRoutedEventArgs
    {
        public AppointmentEditedEventArgs(IAppointment appointment) { Appointment = appointment; }
        public IAppointment Appointment { get; private set; }
    }

    public class ShowDialogEventArgs : RadRoutedEventArgs
    {
        public bool Cancel { get; set; }
        public bool? DialogResult { get; set; }
    }
}
