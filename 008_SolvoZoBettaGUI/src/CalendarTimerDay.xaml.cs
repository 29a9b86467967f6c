/*
 * Lets the user edit one CalendarDay as a row of back-to-back slots on a Telerik schedule view
 * covering a single 24-hour reference day. Window_Loaded lays the day's slots end to end from
 * midnight. The slot combo box then drives the time pickers, measurement radio buttons, timer
 * fields and trigger list. Every time edit goes through FixCalendar, which keeps the slots
 * contiguous from midnight to midnight. OK validates the total, and Window_Closing writes the
 * slots back into the day only when DialogResult is true. The shared switching flag mutes the
 * change handlers while the code fills controls itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Data;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;

namespace SolvoZo.Betta.GUI
{
    public partial class CalendarTimerDay : Window
    {
        /// <summary>
        /// The day being edited; its items list is rebuilt from appointments only when the dialog
        /// closes with OK.
        /// </summary>
        CalendarDay day;
        /// <summary>
        /// Working slots with absolute Start/End times on the refTime day; bound to cmbSlots and
        /// copied into the schedule view on each refresh.
        /// </summary>
        ObservableCollection<CalendarDayItem> appointments;
        /// <summary>
        /// Position i names the trigger stored at index i of each slot's indexer.
        /// </summary>
        IList<string> triggerNames;
        /// <summary>
        /// Today's midnight; slot times are stored as times on this day, with refTime plus 24 hours
        /// as the end of the day.
        /// </summary>
        DateTime refTime;
        /// <summary>
        /// True while controls are being filled by code, so picker, radio and schedule-view
        /// handlers do not write half-loaded values back into a slot.
        /// </summary>
        bool switching = false;
        /// <summary>
        /// Hides the error banner 3 seconds after ShowError.
        /// </summary>
        System.Timers.Timer tmrHideError;

        public CalendarTimerDay(CalendarDay day, IList<string> triggerNames)
        {
            InitializeComponent();

            this.day = day;
            this.triggerNames = triggerNames;

            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            Title = Squid.Languages.Language.CalendarsEditDay;

            Image imgAdd = new Image() { Width = 16.0 };
            imgAdd.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("add")));
            btnAdd.Content = imgAdd;

            Image imgRemove = new Image() { Width = 16.0 };
            imgRemove.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("remove")));
            btnRemove.Content = imgRemove;

            // Translations
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            lblSlots.Content = Squid.Languages.Language.Slots;
            lblStart.Content = Squid.Languages.Language.StartTime;
            lblEnd.Content = Squid.Languages.Language.EndTime;
            lbltriggers.Content = Goldfish.Languages.Language.AudioTriggers;
            radNoMeasure.Content = Squid.Languages.Language.NotMeasuring;
            radSingle.Content = Squid.Languages.Language.SingleMeasurement;
            radRepeat.Content = Squid.Languages.Language.RepeatTimer;

            appointments = new ObservableCollection<CalendarDayItem>();

            cmbSlots.ItemsSource = appointments;

            // Both pickers can choose from refTime to the next midnight, and EndTime of 24 hours
            // lets an end time of exactly midnight be picked.
            refTime = DateTime.Now.Date;
            dtpStart.SelectableDateStart = refTime;
            dtpStart.SelectableDateEnd = refTime.AddDays(1.0);
            dtpStart.EndTime = TimeSpan.FromHours(24.0);

            dtpEnd.SelectableDateStart = refTime;
            dtpEnd.SelectableDateEnd = refTime.AddDays(1.0);
            dtpEnd.EndTime = TimeSpan.FromHours(24.0);

            // Index 0 means hours and index 1 means minutes; ChangeTimer and
            // cmbSlots_SelectionChanged rely on this order.
            cmbTimer.Items.Add(Squid.Languages.Language.Hours);
            cmbTimer.Items.Add(Squid.Languages.Language.Minutes);
            cmbTimer.SelectedIndex = 0;

            bdrError.Visibility = Visibility.Collapsed;
        }

        void OnCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Reports every command routed here as unavailable.
            e.CanExecute = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fill appointments based on day
            DateTime start = refTime;
            // Slots are placed back to back, for example durations 8h, 10h and 6h become 00–08,
            // 08–18 and 18–24.
            foreach (CalendarSlot slot in day.items)
            {
                CalendarSlot s = slot;
                // A measurement interval equal to the slot length is stored as TimeSpan.MaxValue,
                // which the radio buttons show as a single measurement; Window_Closing turns it
                // back into the slot length.
                if (s.MeasurementDuration == s.Duration)
                {
                    s.MeasurementDuration = TimeSpan.MaxValue;
                }
                appointments.Add(new CalendarDayItem() { Start = start, End = start + s.Duration, Item = s, TriggerNames = triggerNames });
                start += s.Duration;
            }

            // Select first slot
            cmbSlots.SelectedItem = appointments[0];

            RefreshScheduleView();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel or closing the window any other way leaves the day unchanged.
            if (DialogResult == true)
            {
                // Fill day based on appointments
                day.items.Clear();
                // The slots are written back in start-time order, each with its duration taken
                // from its edited start and end.
                foreach (CalendarDayItem cdi in appointments.OrderBy(item => item.Start))
                {
                    CalendarSlot cs = cdi.Item;
                    // Measurement intervals still marked as single become the new slot length.
                    cs.Duration = cdi.End - cdi.Start;
                    if (cs.MeasurementDuration == TimeSpan.MaxValue)
                    {
                        cs.MeasurementDuration = cs.Duration;
                    }
                    day.items.Add(cs);
                }
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Verify slots
            DateTime end = appointments.Max(item => item.End);
            DateTime start = appointments.Min(item => item.Start);
            // Example: slots 0–8 and 8–20 sum to 20 hours and get the full-day error; a slot
            // ending after the next midnight gets the range error.
            double sum = appointments.Sum(item => item.Duration().TotalHours);

            if (sum > 24.0 || start.Subtract(refTime) < TimeSpan.Zero || end.Subtract(refTime) > TimeSpan.FromHours(24.0))
            {
                ShowError(Squid.Languages.Language.CalendarsErrorRange);
                return; // Not all slots inside calendar day
            }
            else if (sum < 24.0)
            {
                ShowError(Squid.Languages.Language.CalendarsErrorFullDay);
                return; // Not all calendar day used
            }

            // Setting DialogResult to true lets Window_Closing copy the edited slots into the day.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void scheduleview_AppointmentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections that RefreshScheduleView or the combo box handler make
            // themselves; user clicks are passed to cmbSlots, whose handler loads the slot.
            if (switching) return;

            if (e.AddedItems.Count == 1)
            {
                var cdi = e.AddedItems[0] as CalendarDayItem;
                cmbSlots.SelectedItem = cdi;
            }
        }

        private void dtpStart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switching) return;

            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (dtpStart.SelectedTime.HasValue)
                {
                    // FixCalendar then moves the neighbouring slots so the day stays contiguous,
                    // and Items.Refresh updates the combo box text.
                    cdi.Start = dtpStart.SelectedValue.Value;
                    FixCalendar(cdi);
                    cmbSlots.Items.Refresh();
                    RefreshScheduleView();
                }
            }
        }

        private void dtpEnd_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switching) return;

            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (dtpEnd.SelectedTime.HasValue)
                {
                    // Same flow as the start picker, but for the slot's end.
                    cdi.End = dtpEnd.SelectedValue.Value;
                    FixCalendar(cdi);
                    cmbSlots.Items.Refresh();
                    RefreshScheduleView();
                }
            }
        }

        /// <summary>
        /// The second pass starts from what the first one left, such as a slot that was pinned to
        /// midnight or removed, so the neighbours are chained again against that state.
        /// </summary>
        private void FixCalendar(CalendarDayItem cdi)
        {
            FixCalendar2(cdi);
            FixCalendar2(cdi);
        }

        /// <summary>
        /// Pins the earliest start to midnight and the latest end to the next midnight, then chains
        /// outward from cdi. Example: A 0–8, B 8–16, C 16–24; B's start set to 6 makes A end at 6
        /// and C start at B's end 16, giving 0–6, 6–16, 16–24.
        /// </summary>
        private void FixCalendar2(CalendarDayItem cdi)
        {
            CalendarDayItem first = FindFirst();
            if (first.Start != refTime)
            {
                first.Start = refTime;
            }
            CalendarDayItem last = FindLast();
            if (last.End != refTime.AddHours(24.0))
            {
                last.End = refTime.AddHours(24.0);
            }
            CalendarDayItem current = cdi;
            foreach (CalendarDayItem cdip in FindPrev(current))
            {
                // Each earlier slot ends where the one after it starts, walking from cdi towards
                // midnight.
                cdip.End = current.Start;
                current = cdip;
            }
            current = cdi;
            foreach (CalendarDayItem cdin in FindNext(current))
            {
                cdin.Start = current.End;
                current = cdin;
            }

            // Remove all appointments where start >= end
            foreach (CalendarDayItem cell in appointments.ToArray())
            {
                // Slots squeezed to zero or negative length by the chaining are dropped.
                if (cell.Start >= cell.End)
                {
                    appointments.Remove(cell);
                }
            }

            // A measurement interval longer than the slot falls back to a single measurement.
            if (cdi.Item.MeasurementDuration > cdi.End.Subtract(cdi.Start))
            {
                CalendarSlot cs = cdi.Item;
                cs.MeasurementDuration = TimeSpan.MaxValue;
                cdi.Item = cs;
            }
        }

        /// <summary>
        /// Returns the other slots ending no later than cdi, latest end first, so the backward walk
        /// in FixCalendar2 moves outward from cdi.
        /// </summary>
        private List<CalendarDayItem> FindPrev(CalendarDayItem cdi)
        {
            List<CalendarDayItem> result = new List<CalendarDayItem>();
            List<CalendarDayItem> itemsCopy = appointments.ToList();
            itemsCopy.Sort((c1, c2) => { return c2.End.CompareTo(c1.End); });
            foreach (CalendarDayItem cdii in itemsCopy)
            {
                if (cdii != cdi && cdii.End <= cdi.End)
                {
                    result.Add(cdii);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the other slots starting no earlier than cdi, earliest first, for the forward
        /// walk in FixCalendar2.
        /// </summary>
        private List<CalendarDayItem> FindNext(CalendarDayItem cdi)
        {
            List<CalendarDayItem> result = new List<CalendarDayItem>();
            List<CalendarDayItem> itemsCopy = appointments.ToList();
            itemsCopy.Sort((c1, c2) => { return c1.Start.CompareTo(c2.Start); });
            foreach (CalendarDayItem cdii in itemsCopy)
            {
                if (cdii != cdi && cdii.Start >= cdi.Start)
                {
                    result.Add(cdii);
                }
            }
            return result;
        }

        /// <summary>
        /// Earliest-starting slot; First throws if appointments is empty.
        /// </summary>
        private CalendarDayItem FindFirst()
        {
            List<CalendarDayItem> itemsCopy = appointments.ToList();
            itemsCopy.Sort((c1, c2) => { return c1.Start.CompareTo(c2.Start); });
            return itemsCopy.First();
        }

        /// <summary>
        /// Slot with the latest end.
        /// </summary>
        private CalendarDayItem FindLast()
        {
            List<CalendarDayItem> itemsCopy = appointments.ToList();
            itemsCopy.Sort((c1, c2) => { return c1.End.CompareTo(c2.End); });
            return itemsCopy.Last();
        }

        private void cmbTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangeTimer();
        }

        /// <summary>
        /// Maps the radio buttons to MeasurementDuration: none is Zero, single is MaxValue, and
        /// repeat is numTimer in hours or minutes. Example: repeat every 90 minutes on a 1-hour
        /// slot exceeds the slot and becomes single.
        /// </summary>
        private void ChangeTimer()
        {
            if (switching) return;

            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (radNoMeasure.IsChecked.HasValue)
                {
                    if (radSingle.IsChecked.HasValue)
                    {
                        if (radRepeat.IsChecked.HasValue)
                        {
                            // Nothing is written unless all three radio states and the timer value
                            // are set.
                            if (numTimer.Value.HasValue)
                            {
                                CalendarSlot cs = cdi.Item;
                                if (radNoMeasure.IsChecked.Value)
                                {
                                    cs.MeasurementDuration = TimeSpan.Zero;
                                    numTimer.IsEnabled = false;
                                    cmbTimer.IsEnabled = false;
                                }
                                else if (radSingle.IsChecked.Value)
                                {
                                    cs.MeasurementDuration = TimeSpan.MaxValue;
                                    numTimer.IsEnabled = false;
                                    cmbTimer.IsEnabled = false;
                                }
                                else if (radRepeat.IsChecked.Value)
                                {
                                    if (cmbTimer.SelectedIndex == 0)
                                        cs.MeasurementDuration = TimeSpan.FromHours((Int32)numTimer.Value.Value);
                                    else
                                        cs.MeasurementDuration = TimeSpan.FromMinutes((Int32)numTimer.Value.Value);
                                    numTimer.IsEnabled = true;
                                    cmbTimer.IsEnabled = true;
                                }
                                if (cs.MeasurementDuration > cdi.End.Subtract(cdi.Start))
                                {
                                    cs.MeasurementDuration = TimeSpan.MaxValue;
                                }
                                cdi.Item = cs;
                                RefreshScheduleView();
                            }
                        }
                    }
                }
            }
        }

        private void numTimer_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            ChangeTimer();
        }

        private void radNoMeasure_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        private void radSingle_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        private void radRepeat_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        private void scheduleview_AppointmentEdited(object sender, AppointmentEditedEventArgs e)
        {
            if (cmbSlots.SelectedItem == e.Appointment)
            {
                // Changes to the slot are not permitted: force changes to the start- and end time
                // End DragDrop
                CalendarDayItem cdi = e.Appointment as CalendarDayItem;
                // A drag changes both edges, so the picker times are put back; a resize changes
                // one edge, and that edge is copied into the pickers so their change handlers can
                // apply it.
                if (cdi.Start != dtpStart.SelectedValue.Value && cdi.End != dtpEnd.SelectedValue.Value)
                {
                    e.Handled = true;
                    cdi.Start = dtpStart.SelectedValue.Value;
                    cdi.End = dtpEnd.SelectedValue.Value;
                    RefreshScheduleView();
                }
                else
                {
                    dtpStart.SelectedValue = cdi.Start;
                    dtpEnd.SelectedValue = cdi.End;
                }
            }
        }

        private void ShowError(string error)
        {
            txtError.Text = error;
            bdrError.Visibility = Visibility.Visible;
            // A pending timer is stopped and replaced, so repeated errors restart the 3-second
            // countdown.
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            tmrHideError = new System.Timers.Timer();
            tmrHideError.Interval = 3000;
            tmrHideError.Elapsed += new System.Timers.ElapsedEventHandler(tmrHideError_Elapsed);
            tmrHideError.Start();
        }

        private void tmrHideError_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the banner is hidden
            // through the window's Dispatcher.
            Dispatcher.Invoke(new Action(() =>
            {
                bdrError.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Saves the trigger checkboxes of the slot being left, then loads the newly selected slot
        /// into the pickers, radio buttons, timer and trigger list. switching stays true throughout
        /// so those controls' handlers ignore the loading.
        /// </summary>
        private void cmbSlots_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switching = true;

            // Save old selection
            if (e.RemovedItems.Count == 1)
            {
                CalendarDayItem cdi = e.RemovedItems[0] as CalendarDayItem;
                CalendarSlot cs = cdi.Item;

                // This cast relies on ItemsSource having been set further down when an earlier
                // slot was selected.
                List<SolvoZo.GUILibrary.CheckedListBoxItem> lstItems = (List<SolvoZo.GUILibrary.CheckedListBoxItem>)lstTriggers.ItemsSource;

                for (int i = 0; i < lstItems.Count; i++)
                {
                    // Checkbox i is stored in the slot at the same index as triggerNames[i].
                    cs[i] = lstItems[i].IsChecked;
                }

                cdi.Item = cs;

                RefreshScheduleView();
            }

            // Fill new selection
            if (e.AddedItems.Count == 1)
            {
                // Select this appointment in the scheduleview
                CalendarDayItem cdi = e.AddedItems[0] as CalendarDayItem;

                dtpStart.SelectedValue = cdi.Start;
                dtpEnd.SelectedValue = cdi.End;

                // Set radio buttons and box accordingly
                if (cdi.Item.MeasurementDuration == TimeSpan.Zero)
                {
                    radNoMeasure.IsChecked = true;
                    radSingle.IsChecked = false;
                    radRepeat.IsChecked = false;
                    numTimer.IsEnabled = false;
                    cmbTimer.IsEnabled = false;
                }
                else if (cdi.Item.MeasurementDuration == TimeSpan.MaxValue)
                {
                    radNoMeasure.IsChecked = false;
                    radSingle.IsChecked = true;
                    radRepeat.IsChecked = false;
                    numTimer.IsEnabled = false;
                    cmbTimer.IsEnabled = false;
                }
                else
                {
                    radNoMeasure.IsChecked = false;
                    radSingle.IsChecked = false;
                    radRepeat.IsChecked = true;
                    numTimer.IsEnabled = true;
                    cmbTimer.IsEnabled = true;
                    // Example: 120 minutes divides by 60 and shows as 2 hours; 90 minutes shows as
                    // 90 minutes.
                    if (cdi.Item.MeasurementDuration.TotalMinutes % 60.0 == 0.0)
                    {
                        cmbTimer.SelectedIndex = 0;
                        numTimer.Value = (int)cdi.Item.MeasurementDuration.TotalHours;
                    }
                    else
                    {
                        cmbTimer.SelectedIndex = 1;
                        numTimer.Value = (int)cdi.Item.MeasurementDuration.TotalMinutes;
                    }
                }

                List<GUILibrary.CheckedListBoxItem> listItems = new List<GUILibrary.CheckedListBoxItem>();
                for (int i = 0; i < triggerNames.Count; i++)
                {
                    listItems.Add(new SolvoZo.GUILibrary.CheckedListBoxItem(cdi.Item[i], triggerNames[i]));
                }
                lstTriggers.ItemsSource = listItems;

                scheduleview.SelectedAppointment = cdi;
            }
            else
            {
                // When the selection is cleared, the first slot is selected instead, which runs
                // this handler again with that slot added.
                cmbSlots.SelectedItem = appointments[0];
            }

            switching = false;
        }
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                // Splitting trims the last hour off the selected slot, so a slot of exactly one
                // hour is left alone.
                if (cdi.End.Subtract(cdi.Start) == TimeSpan.FromHours(1.0))
                {
                    // Slot is 1 hour, cannot split
                    return;
                }

                // Split slot into two
                cdi.End = cdi.End.AddHours(-1.0);

                CalendarSlot newSlot = new CalendarSlot()
                {
                    Duration = TimeSpan.FromHours(1.0),
                    MeasurementDuration = TimeSpan.FromHours(1.0)
                };

                // Example: a 08–18 slot becomes 08–17, and a new 17–18 slot measures every hour.
                CalendarDayItem newCDI = new CalendarDayItem() { Start = cdi.End, End = cdi.End.AddHours(1.0), Item = newSlot, TriggerNames = triggerNames };

                appointments.Add(newCDI);

                FixCalendar(newCDI);
                
                cmbSlots.Items.Refresh();
            }
            RefreshScheduleView();
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                appointments.Remove(cdi);
                // Re-chaining from the first slot in the collection pins the day's edges and moves
                // the neighbours so the removed slot's time is taken over. Example: removing 8–16
                // from 0–8, 8–16, 16–24 makes the last slot start at 8.
                FixCalendar(appointments[0]);
                cmbSlots.Items.Refresh();
            }
            RefreshScheduleView();
        }

        void RefreshButtons()
        {
            // Keeps the slot count between one and six through the add and remove buttons.
            if (appointments.Count == 1)
            {
                // One remaining, add first
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = false;
            }
            else if (appointments.Count == 6)
            {
                // Six remaining, remove first
                btnAdd.IsEnabled = false;
                btnRemove.IsEnabled = true;
            }
            else
            {
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
        }

        void RefreshScheduleView()
        {
            // The previous switching value is restored instead of set to false, so a call from
            // inside cmbSlots_SelectionChanged keeps the handlers muted.
            bool oldSwitching = switching;
            switching = true;
            // Clearing and resetting the source with a fresh array makes the view redraw slots
            // whose times were changed in place.
            scheduleview.AppointmentsSource = null;
            scheduleview.AppointmentsSource = appointments.ToArray();
            scheduleview.SelectedAppointment = (CalendarDayItem)cmbSlots.SelectedItem;
            switching = oldSwitching;
            RefreshButtons();
        }

        /// <summary>
        /// Cancelling here means slots are edited only through the pickers, radio buttons and
        /// trigger list.
        /// </summary>
        private void scheduleview_ShowDialog(object sender, ShowDialogEventArgs e)
        {
            // Zorg dat het edit dialoog nooit wordt getoond
            e.Cancel = true;
        }

        private void lstTriggers_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Deselecting and reselecting the same slot runs cmbSlots_SelectionChanged, which
            // writes the checkbox states into the slot. Background priority lets the checkbox
            // toggle finish first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int selected = cmbSlots.SelectedIndex;
                cmbSlots.SelectedIndex = -1;
                cmbSlots.SelectedIndex = selected;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
