// Stand-in for Telerik UI for WPF input controls (RadNumericUpDown, the date/time pickers,
// RadTimeSpanPicker, RadSlider, RadCalendar, RadComboBox, buttons): each derives from the WPF control
// that does the same job and adds the members the program calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs() { }
        public RadRoutedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadRangeBaseValueChangedEventArgs : RadRoutedEventArgs
    {
        public RadRangeBaseValueChangedEventArgs(RoutedEvent routedEvent, double? oldValue, double? newValue) : base(routedEvent)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public double? OldValue { get; private set; }
        public double? NewValue { get; private set; }
    }

    /// <summary>A text box for one number: typed text is parsed into Value (kept between Minimum and
    /// Maximum, unbounded until they are set, and rounded to NumberDecimalDigits), Up/Down keys step by SmallChange.</summary>
    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadNumericUpDown)d).OnValueChanged((double?)e.OldValue, (double?)e.NewValue), (d, v) => ((RadNumericUpDown)d).Coerce((double?)v)));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(EventHandler<RadRangeBaseValueChangedEventArgs>), typeof(RadNumericUpDown));

        public RadNumericUpDown()
        {
            Text = Format(Value);
        }

        public double? Value { get { return (double?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double SmallChange { get; set; } = 1;
        public bool IsInteger { get; set; }
        public int NumberDecimalDigits { get; set; } = 2;
        /// <summary>
        /// ShowButtons is only stored here and no spin buttons are drawn, whereas Telerik's control
        /// shows or hides its up/down buttons with it.
        /// </summary>
        public bool ShowButtons { get; set; } = true;
        public string CustomUnit { get; set; }
        public NumberFormatInfo NumberFormatInfo { get; set; }

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private object Coerce(double? value)
        {
            if (value == null) return null;
            double v = Math.Max(Minimum, Math.Min(Maximum, value.Value));
            return Math.Round(v, IsInteger ? 0 : Math.Max(0, NumberDecimalDigits));
        }

        private string Format(double? value)
        {
            if (value == null) return string.Empty;
            return value.Value.ToString("F" + (IsInteger ? 0 : Math.Max(0, NumberDecimalDigits)), (IFormatProvider)NumberFormatInfo ?? CultureInfo.CurrentCulture) + (CustomUnit == null ? "" : " " + CustomUnit);
        }

        private void OnValueChanged(double? oldValue, double? newValue)
        {
            Text = Format(newValue);
            RaiseEvent(new RadRangeBaseValueChangedEventArgs(ValueChangedEvent, oldValue, newValue));
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            string text = Text ?? string.Empty;
            if (CustomUnit != null) text = text.Replace(CustomUnit, "");
            double parsed;
            if (string.IsNullOrWhiteSpace(text))
                Value = null;
            else if (double.TryParse(text.Trim(), NumberStyles.Float, (IFormatProvider)NumberFormatInfo ?? CultureInfo.CurrentCulture, out parsed))
                Value = parsed;
            Text = Format(Value);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? SmallChange : -SmallChange);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    public enum InputMode { DatePicker, TimePicker, DateTimePicker }

    /// <summary>A date and time input: a WPF DatePicker for the date and a text box for the time of day
    /// (InputMode shows one or both). SelectedValue holds the whole value; SelectionChanged tells each change.</summary>
    public class RadDateTimePicker : UserControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(DateTime?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDateTimePicker)d).OnSelectedValueChanged((DateTime?)e.OldValue, (DateTime?)e.NewValue)));
        private readonly DatePicker datePart = new DatePicker { MinWidth = 100 };
        private readonly TextBox timePart = new TextBox { MinWidth = 60, VerticalContentAlignment = VerticalAlignment.Center };
        private InputMode inputMode = InputMode.DateTimePicker;
        private bool syncing;

        public RadDateTimePicker()
        {
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(timePart, Dock.Right);
            panel.Children.Add(timePart);
            panel.Children.Add(datePart);
            Content = panel;
            datePart.SelectedDateChanged += (s, e) =>
            {
                if (syncing) return;
                DateTime? date = datePart.SelectedDate;
                SelectedValue = date == null ? (DateTime?)null : date.Value.Date + (SelectedValue.HasValue ? SelectedValue.Value.TimeOfDay : StartTime);
            };
            timePart.LostFocus += (s, e) => ReadTime();
            timePart.KeyDown += (s, e) => { if (e.Key == Key.Enter) ReadTime(); };
        }

        public DateTime? SelectedValue { get { return (DateTime?)GetValue(SelectedValueProperty); } set { SetValue(SelectedValueProperty, value); } }

        public DateTime? SelectedDate
        {
            get { return SelectedValue.HasValue ? SelectedValue.Value.Date : (DateTime?)null; }
            set { SelectedValue = value.HasValue ? value.Value.Date + (SelectedValue.HasValue ? SelectedValue.Value.TimeOfDay : TimeSpan.Zero) : (DateTime?)null; }
        }

        public TimeSpan? SelectedTime
        {
            get { return SelectedValue.HasValue ? SelectedValue.Value.TimeOfDay : (TimeSpan?)null; }
            set { SelectedValue = value.HasValue ? (SelectedValue ?? DateTime.Today).Date + value.Value : SelectedValue; }
        }

        public InputMode InputMode
        {
            get { return inputMode; }
            set
            {
                inputMode = value;
                datePart.Visibility = value == InputMode.TimePicker ? Visibility.Collapsed : Visibility.Visible;
                timePart.Visibility = value == InputMode.DatePicker ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>The earliest and latest time of day offered.</summary>
        public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
        public TimeSpan EndTime { get; set; } = TimeSpan.FromDays(1);
        /// <summary>
        /// TimeInterval is never read in this stub; in Telerik's picker it sets the step between
        /// the times offered in the clock list.
        /// </summary>
        public TimeSpan TimeInterval { get; set; } = TimeSpan.FromHours(1);
        public DateTime? SelectableDateStart { get { return datePart.DisplayDateStart; } set { datePart.DisplayDateStart = value; } }
        public DateTime? SelectableDateEnd { get { return datePart.DisplayDateEnd; } set { datePart.DisplayDateEnd = value; } }
        public DateTime DisplayDate { get { return datePart.DisplayDate; } set { datePart.DisplayDate = value; } }
        public DateTime? DisplayDateStart { get { return datePart.DisplayDateStart; } set { datePart.DisplayDateStart = value; } }
        public DateTime? DisplayDateEnd { get { return datePart.DisplayDateEnd; } set { datePart.DisplayDateEnd = value; } }
        public bool IsReadOnly { get { return timePart.IsReadOnly; } set { timePart.IsReadOnly = value; datePart.IsEnabled = !value; } }

        /// <summary>The value as shown: date, time or both, in the current culture.</summary>
        public string DateTimeText
        {
            get
            {
                if (!SelectedValue.HasValue) return string.Empty;
                DateTime v = SelectedValue.Value;
                return inputMode == InputMode.DatePicker ? v.ToShortDateString() : inputMode == InputMode.TimePicker ? v.ToShortTimeString() : v.ToShortDateString() + " " + v.ToShortTimeString();
            }
            set
            {
                DateTime parsed;
                if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
                    SelectedValue = parsed;
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>The typed time of day (kept between StartTime and EndTime) goes into SelectedValue.</summary>
        private void ReadTime()
        {
            DateTime parsed;
            if (string.IsNullOrWhiteSpace(timePart.Text))
            {
                if (inputMode == InputMode.TimePicker) SelectedValue = null;
            }
            else if (DateTime.TryParse(timePart.Text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out parsed))
            {
                TimeSpan time = parsed.TimeOfDay < StartTime ? StartTime : parsed.TimeOfDay > EndTime ? EndTime : parsed.TimeOfDay;
                SelectedValue = (SelectedValue ?? DateTime.Today).Date + time;
            }
            timePart.Text = SelectedValue.HasValue ? SelectedValue.Value.ToShortTimeString() : string.Empty;
        }

        private void OnSelectedValueChanged(DateTime? oldValue, DateTime? newValue)
        {
            syncing = true;
            datePart.SelectedDate = newValue.HasValue ? newValue.Value.Date : (DateTime?)null;
            syncing = false;
            timePart.Text = newValue.HasValue ? newValue.Value.ToShortTimeString() : string.Empty;
            if (SelectionChanged != null)
            {
                var removed = oldValue.HasValue ? new List<object> { oldValue.Value } : new List<object>();
                var added = newValue.HasValue ? new List<object> { newValue.Value } : new List<object>();
                SelectionChanged(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
            }
        }
    }

    public class RadDatePicker : RadDateTimePicker
    {
        public RadDatePicker() { InputMode = InputMode.DatePicker; }
    }

    public class RadTimePicker : RadDateTimePicker
    {
        public RadTimePicker() { InputMode = InputMode.TimePicker; }
    }

    public abstract class TimeSpanComponentBase : DependencyObject
    {
        public string Header { get; set; }
    }
    public class DayTimeSpanComponent : TimeSpanComponentBase { }
    public class HourTimeSpanComponent : TimeSpanComponentBase { }
    public class MinuteTimeSpanComponent : TimeSpanComponentBase { }
    public class SecondTimeSpanComponent : TimeSpanComponentBase { }

    /// <summary>A text box for a duration: typed text (e.g. "1:30" or "01:30:00") is parsed into Value.</summary>
    public class RadTimeSpanPicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(TimeSpan?), typeof(RadTimeSpanPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadTimeSpanPicker)d).OnValueChanged((TimeSpan?)e.OldValue, (TimeSpan?)e.NewValue)));
        private readonly ObservableCollection<TimeSpanComponentBase> timeSpanComponents = new ObservableCollection<TimeSpanComponentBase>();

        public TimeSpan? Value { get { return (TimeSpan?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        /// <summary>
        /// Nothing reads these components, since this stub has no drop-down and only parses typed
        /// text; Telerik's picker builds its drop-down parts from them.
        /// </summary>
        public ObservableCollection<TimeSpanComponentBase> TimeSpanComponents { get { return timeSpanComponents; } }
        public object TimeSpanWatermarkContent { get; set; }

        public event EventHandler<TimeSpanPicker.ValueChangedEventArgs> ValueChanged;

        private void OnValueChanged(TimeSpan? oldValue, TimeSpan? newValue)
        {
            Text = newValue.HasValue ? newValue.Value.ToString() : string.Empty;
            if (ValueChanged != null)
                ValueChanged(this, new TimeSpanPicker.ValueChangedEventArgs(oldValue, newValue));
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            TimeSpan parsed;
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (TimeSpan.TryParse(Text.Trim(), CultureInfo.CurrentCulture, out parsed))
                Value = parsed;
            Text = Value.HasValue ? Value.Value.ToString() : string.Empty;
        }
    }

    public class RadSlider : Slider
    {
        public static readonly DependencyProperty SelectionRangeProperty = DependencyProperty.Register("SelectionRange", typeof(SelectionRange<double>), typeof(RadSlider),
            new FrameworkPropertyMetadata(default(SelectionRange<double>), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadSlider)d).OnSelectionRangeChanged()));

        public SelectionRange<double> SelectionRange { get { return (SelectionRange<double>)GetValue(SelectionRangeProperty); } set { SetValue(SelectionRangeProperty, value); } }
        /// <summary>
        /// MinimumRangeSpan is only stored; this stub does not keep the selected range at least
        /// this wide, as Telerik's slider does.
        /// </summary>
        public double MinimumRangeSpan { get; set; }
        public bool IsSelectionRangeEnabled { get { return IsSelectionRangeEnabledCore; } set { IsSelectionRangeEnabledCore = value; } }
        private bool IsSelectionRangeEnabledCore { get { return base.IsSelectionRangeEnabled; } set { base.IsSelectionRangeEnabled = value; } }

        public event RoutedEventHandler SelectionChanged;

        /// <summary>
        /// Changes flow only from SelectionRange into SelectionStart and SelectionEnd, never back,
        /// unlike Telerik's slider, where dragging the range thumbs updates SelectionRange.
        /// </summary>
        private void OnSelectionRangeChanged()
        {
            SelectionStart = SelectionRange.Start;
            SelectionEnd = SelectionRange.End;
            if (SelectionChanged != null)
                SelectionChanged(this, new RoutedEventArgs());
        }
    }

    public struct SelectionRange<T> where T : IComparable
    {
        public SelectionRange(T start, T end) : this() { Start = start; End = end; }
        public T Start { get; set; }
        public T End { get; set; }
    }

    /// <summary>A calendar; BlackoutDates can be set as a whole, and DisplayDateChanged tells the old and new month.</summary>
    public class RadCalendar : System.Windows.Controls.Calendar
    {
        private IEnumerable<DateTime> blackoutDates;

        public RadCalendar()
        {
            SelectedDatesChanged += (s, e) => { if (SelectionChanged != null) SelectionChanged(this, e); };
            base.DisplayDateChanged += (s, e) => { if (DisplayDateChanged != null) DisplayDateChanged(this, new Calendar.CalendarDateChangedEventArgs(e.RemovedDate, e.AddedDate)); };
        }

        public DateTime SelectableDateEnd { get { return DisplayDateEnd ?? DateTime.MaxValue; } set { DisplayDateEnd = value; } }
        public DateTime SelectableDateStart { get { return DisplayDateStart ?? DateTime.MinValue; } set { DisplayDateStart = value; } }

        public new IEnumerable<DateTime> BlackoutDates
        {
            get { return blackoutDates; }
            set
            {
                blackoutDates = value;
                base.BlackoutDates.Clear();
                if (value != null)
                    foreach (DateTime d in value) base.BlackoutDates.Add(new CalendarDateRange(d));
            }
        }

        /// <summary>Single, Multiple or Extended selection of days, as the calendar's own selection modes.</summary>
        public new SelectionMode SelectionMode
        {
            get { return base.SelectionMode == CalendarSelectionMode.SingleDate ? SelectionMode.Single : base.SelectionMode == CalendarSelectionMode.MultipleRange ? SelectionMode.Multiple : SelectionMode.Extended; }
            set { base.SelectionMode = value == SelectionMode.Single ? CalendarSelectionMode.SingleDate : value == SelectionMode.Multiple ? CalendarSelectionMode.MultipleRange : CalendarSelectionMode.SingleRange; }
        }

        public event SelectionChangedEventHandler SelectionChanged;
        public new event EventHandler<Calendar.CalendarDateChangedEventArgs> DisplayDateChanged;
    }

    public class RadComboBox : ComboBox { }

    public class RadButton : Button { }

    /// <summary>A button with a drop-down part that shows DropDownContent in a popup.</summary>
    public class RadSplitButton : Button
    {
        private readonly Popup popup = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom };

        public RadSplitButton()
        {
            popup.PlacementTarget = this;
            // Here the popup opens on right mouse button release, while Telerik's split button
            // opens its drop-down from its arrow part.
            MouseRightButtonUp += (s, e) => { IsOpen = true; e.Handled = true; };
        }

        public object DropDownContent { get { return popup.Child; } set { popup.Child = value as UIElement ?? new ContentControl { Content = value }; } }
        public bool IsOpen { get { return popup.IsOpen; } set { popup.IsOpen = value; } }
    }
}

namespace Telerik.Windows.Controls.TimeSpanPicker
{
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(TimeSpan? oldValue, TimeSpan? newValue) { OldValue = oldValue; NewValue = newValue; }
        public TimeSpan? OldValue { get; private set; }
        public TimeSpan? NewValue { get; private set; }
    }
}

namespace Telerik.Windows.Controls.Calendar
{
    public class CalendarDateChangedEventArgs : EventArgs
    {
        public CalendarDateChangedEventArgs(DateTime? removedDate, DateTime? addedDate) { RemovedDate = removedDate; AddedDate = addedDate; }
        public DateTime? RemovedDate { get; private set; }
        public DateTime? AddedDate { get; private set; }
    }
}
