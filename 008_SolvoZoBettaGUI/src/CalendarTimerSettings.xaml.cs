/*
 * Turns the enabled calendar templates and their slots into two editable lists bound to the
 * window: weekly items, which record the weekdays a day template covers, and special high-priority
 * items, which record explicit dates. While loading, items whose day templates are equal are
 * merged into one entry. The edit, delete and add-date commands on each item call back into this
 * window. GetTemplates does the reverse, turning each run of consecutive weekdays and each special
 * date into a template and collecting slots into one shared list. OK closes the dialog only when
 * the weekly items together cover every weekday; otherwise an error banner shows and is hidden
 * again by a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls;
using System.Windows.Controls.Primitives;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Squid.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.GUI.Data;
using CalendarItem = SolvoZo.Betta.GUI.Data.CalendarItem;
using SolvoZo.GUILibrary;
using System.Timers;



namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for CalendarTimerSettings.xaml
    /// </summary>
    public partial class CalendarTimerSettings : Window
    {
        //Reference DateTime at which the calendaring system will work
        static readonly DateTime REF_TIME = new DateTime(2013, 08, 26); // A Monday, Week 35 of the year

        /// <summary>
        /// Weekly items shown in lstDayTemplates; GetTemplates reads only this collection and
        /// appointmentsSpec, so whatever is removed here is not returned.
        /// </summary>
        private ObservableCollection<CalendarWeekItem> appointments;
        /// <summary>
        /// Special items shown in lstSpecTemplates, each holding its own list of dates.
        /// </summary>
        private ObservableCollection<CalendarSpecialItem> appointmentsSpec;

        /// <summary>
        /// Handed to every day editor opened by EditItem.
        /// </summary>
        IList<string> triggerNames;

        /// <summary>
        /// Hides the error banner; it is replaced on each ShowError and set to null once it fires.
        /// </summary>
        private Timer tmrHideError;

        public CalendarTimerSettings(CalendarTemplate[] templates, CalendarSlot[] slots, string[] triggerNames)
        {
            InitializeComponent();

            this.appointments = new ObservableCollection<CalendarWeekItem>();
            this.appointmentsSpec = new ObservableCollection<CalendarSpecialItem>();
            this.triggerNames = triggerNames;
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            this.Title = SolvoZo.Squid.Languages.Language.CalendarSettings;

            //Button Images
            Image image = new Image();
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
            btnAddDay.Content = image;
            image = new Image();
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
            btnAddSpec.Content = image;

            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
            lblWeekly.Content = SolvoZo.Squid.Languages.Language.WeeklyTemplates;
            lblSpecial.Content = SolvoZo.Squid.Languages.Language.SpecialTemplates;
            btnPreview.Content = SolvoZo.Squid.Languages.Language.Preview;

            //Resources
            this.Resources.Add("AddButton", new BitmapImage(new Uri(ImageManager.GetPath("add"))));
            this.Resources.Add("RemoveButton", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));

            List<CalendarItem> icalendarItems = new List<CalendarItem>();
            // Disabled templates are skipped, so they never reach the lists and are not part of
            // what GetTemplates returns.
            foreach (CalendarTemplate calendarItem in templates)
            {
                if (calendarItem.IsEnabled == true)
                {
                    CalendarItem ic = new CalendarItem();
                    CalendarDay newDayTemplate = null;
                    // The day template produced through the out parameter is not used here; ic
                    // carries its own DayTemplate.
                    ic.FromSettings(calendarItem, slots, out newDayTemplate);

                    icalendarItems.Add(ic);
                }
            }
            foreach (CalendarItem itemToAdd in icalendarItems)
            {
                // High-priority items are routed to the special list and all others to the weekly
                // list, matching the HighPriority flag GetTemplates sets on special dates.
                if (itemToAdd.HighPriority == true)
                {
                    CalendarSpecialItem csi = new CalendarSpecialItem();
                    csi.DayTemplate = itemToAdd.DayTemplate;
                    csi.EditCommand = new RelayCommand(EditItem);
                    csi.DeleteCommand = new RelayCommand(DeleteItem);
                    csi.AddCommand = new RelayCommand(AddDate);
                    // Only the start date is recorded for a special item; its End is not read.
                    csi.AddDate(itemToAdd.Start);

                    CombineAddCSI(csi);
                }
                else
                {
                    CalendarWeekItem item = new CalendarWeekItem();
                    item.DayTemplate = itemToAdd.DayTemplate;
                    item.EditCommand = new RelayCommand(EditItem);
                    item.DeleteCommand = new RelayCommand(DeleteItem);
                    // Every date from Start to End inclusive marks its weekday, so Monday to
                    // Wednesday marks three days and any span of seven days or more marks all
                    // seven; if End falls on an earlier date than Start, nothing is marked.
                    for (DateTime iDate = itemToAdd.Start; iDate.Date <= itemToAdd.End.Date; iDate = iDate.AddDays(1.0d))
                    {
                        item.AddDay(iDate.DayOfWeek);
                    }

                    CombineAddCWI(item);
                }
            }

            //Bindings
            this.lstDayTemplates.ItemsSource = appointments;
            this.lstSpecTemplates.ItemsSource = appointmentsSpec;
            btnPreview.Visibility = Visibility.Collapsed;
            this.bdrError.Visibility = Visibility.Collapsed;
        }

        private void CombineAddCWI(CalendarWeekItem cwi)
        {
            try
            {
                // First throws InvalidOperationException when no item has an equal template, and
                // that exception is the "not found" branch; a match absorbs the new item's days
                // instead of creating a second entry.
                appointments.First(x => x.DayTemplate.Equals(cwi.DayTemplate)).AddDays(cwi.GetDays());
            }
            catch (InvalidOperationException)
            {
                //item not found
                SetName(cwi);
                // SetName runs before Add because the name depends on how many items are already
                // in the list.
                appointments.Add(cwi);
            }
        }

        /// <summary>
        /// Names depend on the count before adding: the first weekly item gets Weekday, the second
        /// Weekend, and later ones ExtraX with count minus one, so with three items already present
        /// the new one is formatted with 2.
        /// </summary>
        private void SetName(CalendarWeekItem cwi)
        {
            if (appointments.Count == 0)
            {
                cwi.Name = SolvoZo.Squid.Languages.Language.Weekday;
                return;
            }
            else if (appointments.Count == 1)
            {
                cwi.Name = SolvoZo.Squid.Languages.Language.Weekend;
                return;
            }
            else
            {
                cwi.Name = string.Format(SolvoZo.Squid.Languages.Language.ExtraX, appointments.Count - 1);
                return;
            }
        }

        private void CombineAddCSI(CalendarSpecialItem csi)
        {
            try
            {
                // Same merge pattern as CombineAddCWI, but dates are appended rather than
                // weekdays.
                appointmentsSpec.First(x => x.DayTemplate.Equals(csi.DayTemplate)).AddDates(csi.Dates);
            }
            catch (InvalidOperationException)
            {
                //item not found
                SetName(csi);
                appointmentsSpec.Add(csi);
            }
        }

        private void SetName(CalendarSpecialItem csi)
        {
            // Special names are numbered from 1, so with no special items yet the first is
            // formatted with 1.
            csi.Name = string.Format(SolvoZo.Squid.Languages.Language.SpecialX, appointmentsSpec.Count + 1);
        }

        /// <summary>
        /// Opens the day editor on the item's DayTemplate; the matching list is refreshed only when
        /// the dialog returns true, and a null or false result leaves the display as it is.
        /// </summary>
        private void EditItem(object obj)
        {
            if (obj is CalendarWeekItem)
            {
                CalendarTimerDay dayEditor = new CalendarTimerDay(((CalendarWeekItem)obj).DayTemplate, triggerNames);
                bool? result = dayEditor.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    lstDayTemplates.Items.Refresh();
                }
            }
            else if (obj is CalendarSpecialItem)
            {
                CalendarTimerDay dayEditor = new CalendarTimerDay(((CalendarSpecialItem)obj).DayTemplate, triggerNames);
                bool? result = dayEditor.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    lstSpecTemplates.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Removing from the bound collection takes the item off screen and out of the result of
        /// GetTemplates.
        /// </summary>
        private void DeleteItem(object obj)
        {
            if (obj is CalendarWeekItem)
            {
                appointments.Remove((CalendarWeekItem)obj);
            }
            else if (obj is CalendarSpecialItem)
            {
                appointmentsSpec.Remove((CalendarSpecialItem)obj);
            }
        }

        /// <summary>
        /// Shows a single-selection calendar in a popup at the mouse position; choosing a date adds
        /// it to the special item and closes the popup.
        /// </summary>
        private void AddDate(object obj)
        {
            if (obj is CalendarSpecialItem csi)
            {
                RadCalendar calendar = new RadCalendar();
                calendar.Width = 200;
                calendar.Height = 200;
                calendar.SelectionMode = System.Windows.Controls.SelectionMode.Single;
                calendar.SelectedDate = DateTime.Now.Date;
                Popup popup = new Popup();
                popup.Placement = PlacementMode.MousePoint;
                popup.Child = calendar;
                calendar.SelectionChanged += (s, args) =>
                    {
                        DateTime date = calendar.SelectedDate.Value;
                        // Duplicate dates are ignored, since GetTemplates turns each date into a
                        // template of its own.
                        if (!csi.Dates.Contains(date))
                        {
                            csi.Dates.Add(date);
                        }
                        popup.IsOpen = false;
                    };

                popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Every command routed through this handler is reported as not executable.
        /// </summary>
        private void OnCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }


        /// <summary>
        /// Creates a list of CalendarTemplate
        /// </summary>
        public CalendarTemplate[] GetTemplates(out CalendarSlot[] slotArray)
        {
            List<CalendarTemplate> templateList = new List<CalendarTemplate>();

            List<CalendarSlot> slots = new List<CalendarSlot>();
            List<CalendarItem> CalItemList = new List<CalendarItem>();

            foreach (CalendarWeekItem item in appointments)
            {
                DateTime? start = null;
                DateTime? end = null;

                //Loop through days of week to add each multi-day appointment as an entry
                for (int i = 0; i < 7; i++)
                {
                    // (i + 1) % 7 maps i = 0..6 to Monday..Sunday, matching REF_TIME being a
                    // Monday, so REF_TIME.AddDays(i) falls on the checked weekday. With Monday,
                    // Tuesday and Thursday set, i = 0..1 gives a run at offsets 0 to 1 that is
                    // closed at i = 2, and i = 3 gives a run at offset 3 that is closed at i = 4.
                    if (item.GetDay((DayOfWeek)((i + 1) % 7)))
                    {
                        if (!start.HasValue)
                        {
                            start = REF_TIME.AddDays(i);
                        }
                        end = REF_TIME.AddDays(i);
                    }
                    else
                    {
                        //Actually finish the day...
                        AddCI(CalItemList, item, start, end);
                        start = null;
                        end = null;
                    }
                }
                //Last one
                AddCI(CalItemList, item, start, end);
            }

            foreach (CalendarSpecialItem item in appointmentsSpec)
            {
                foreach (DateTime date in item.Dates)
                {
                    // Each date yields an item that starts and ends on that same date.
                    AddCI(CalItemList, item, date, date);
                }
            }

            //Convert to settings
            foreach (CalendarItem icalendarItem in CalItemList)
            {
                // Every conversion receives the same slots list, which is returned as slotArray
                // once all items are converted.
                CalendarTemplate template = icalendarItem.ToSettings(slots);
                templateList.Add(template);
            }

            slotArray = slots.ToArray();

            return templateList.ToArray();
        }

        /// <summary>
        /// Does nothing when no run is open (start is null). Otherwise it builds a weekly
        /// recurrence, interval 1, on the weekday of the run's start.
        /// </summary>
        private static void AddCI(List<CalendarItem> list, CalendarWeekItem item, DateTime? start, DateTime? end)
        {
            if (start.HasValue && end.HasValue)
            {
                CalendarItem ci = new CalendarItem();
                ci.DayTemplate = item.DayTemplate;
                ci.Start = start.Value;
                ci.End = end.Value;

                RecurrenceDays days = ci.Start.DayOfWeek.GetRecurrenceDay();
                RecurrenceFrequency frq = RecurrenceFrequency.Weekly;
                ci.RecurrenceRule = new RecurrenceRule(new RecurrencePattern(ci.Start.Day, days, frq, 1, default(int?), default(int?)));

                list.Add(ci);
            }
        }

        private static void AddCI(List<CalendarItem> list, CalendarSpecialItem item, DateTime? start, DateTime? end)
        {
            if (start.HasValue && end.HasValue)
            {
                CalendarItem ci = new CalendarItem();
                ci.DayTemplate = item.DayTemplate;
                ci.Start = start.Value;
                ci.End = end.Value;
                // This flag is what the constructor uses to send the template back into the
                // special list when settings are reloaded.
                ci.HighPriority = true; //Special

                list.Add(ci);
            }
        }

        /// <summary>
        /// The new item gets a default day of four slots totalling 7 + 12 + 4 + 1 = 24 hours, each
        /// with a one-hour measurement duration. It is added directly, without merging into an item
        /// with an equal template.
        /// </summary>
        private void btnAddDay_Click(object sender, RoutedEventArgs e)
        {
            // Set default template...
            CalendarDay newTemplate = new CalendarDay();
            newTemplate.items = new List<CalendarSlot>();
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(4), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(1), MeasurementDuration = TimeSpan.FromHours(1) });

            CalendarWeekItem item = new CalendarWeekItem();
            item.DayTemplate = newTemplate;
            item.EditCommand = new RelayCommand(EditItem);
            item.DeleteCommand = new RelayCommand(DeleteItem);

            SetName(item);

            appointments.Add(item);
        }

        /// <summary>
        /// Same default day as btnAddDay_Click, plus the add-date command; it starts with no dates,
        /// so it adds nothing to GetTemplates until a date is picked.
        /// </summary>
        public void btnAddSpec_Click(object sender, RoutedEventArgs e)
        {
            // Set default template...
            CalendarDay newTemplate = new CalendarDay();
            newTemplate.items = new List<CalendarSlot>();
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(4), MeasurementDuration = TimeSpan.FromHours(1) });
            newTemplate.items.Add(new CalendarSlot { Duration = TimeSpan.FromHours(1), MeasurementDuration = TimeSpan.FromHours(1) });

            CalendarSpecialItem item = new CalendarSpecialItem();
            item.DayTemplate = newTemplate;
            item.EditCommand = new RelayCommand(EditItem);
            item.DeleteCommand = new RelayCommand(DeleteItem);
            item.AddCommand = new RelayCommand(AddDate);

            SetName(item);

            appointmentsSpec.Add(item);
        }

        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            List<DayOfWeek> all = new List<DayOfWeek>();
            foreach (CalendarWeekItem cwi in appointments)
            {
                for (int i = 0; i < 7; i++)
                {
                    // Uses the same Monday-to-Sunday mapping as GetTemplates; because only
                    // distinct days are added, the count can reach seven only when every weekday
                    // is covered.
                    DayOfWeek day = (DayOfWeek)((i + 1) % 7);
                    if (cwi.GetDay(day) && !all.Contains(day))
                    {
                        all.Add(day);
                    }
                }
            }

            // Distinct weekdays are counted across all weekly templates. The dialog only closes with
            // OK once at least seven are counted.
            if (all.Count < 7)
            {
                this.ShowError(SolvoZo.Squid.Languages.Language.PleaseSelect7Days);
            }
            else
            {
                DialogResult = true;
                this.Close();
            }

        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes with a false result, and nothing is collected.
            DialogResult = false;
            this.Close();
        }

        private void scheduleview_ShowDialog(object sender, ShowDialogEventArgs e)
        {
            // Every dialog the schedule view raises is cancelled.
            e.Cancel = true;
        }

        private void ShowError(string error)
        {
            txtError.Text = error;
            bdrError.Visibility = Visibility.Visible;
            // Any running timer is stopped and replaced, so each new error gets a fresh 3000 ms
            // countdown.
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            tmrHideError = new Timer();
            tmrHideError.Interval = 3000;
            tmrHideError.Elapsed += new ElapsedEventHandler(tmrHideError_Elapsed);
            tmrHideError.Start();
        }

        /// <summary>
        /// A System.Timers.Timer raises Elapsed off the UI thread, so the banner is hidden through
        /// Dispatcher.Invoke. The timer is also stopped here so it does not fire again.
        /// </summary>
        void tmrHideError_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            this.Dispatcher.Invoke(() =>
                {
                    bdrError.Visibility = Visibility.Collapsed;
                });
        }
    }
}
